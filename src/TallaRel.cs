using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    public sealed class TallaRel : IDisposable
    {
        public static IPaymentType PaymentType;
        public static ITerminalsGroup terminalGroup;
        public static HashSet<Guid> tables = new HashSet<Guid>();
        public static Websocket socket;
        public static IScreen CurrentScreen;
        public static readonly ConcurrentDictionary<Guid, ExternalData> OrderExternalData = new ConcurrentDictionary<Guid, ExternalData>();
        public static BlockingCollection<OrderAction> FiscalExternalData = new BlockingCollection<OrderAction>();
        public static BlockingCollection<Guid> NewOrderExternalData = new BlockingCollection<Guid>();

        public sealed class PayOrderResponse
        {
            public bool RetryLater { get; set; }
            public string ErrorMessage { get; set; }
        }

        public void Dispose()
        {
        }
    }
}
