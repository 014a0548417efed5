// PLACEHOLDER (issues 4 and 6): signatures only, replaced by the real members. Not to stay on main.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        // --- issue 4: connection, state, config, terminals, own requests
        public Websocket() { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }

        private sealed class PendingCache { public bool TryGet(string id, out Response r) { throw new NotImplementedException(); } public bool TryAdd(string id, Response r) { throw new NotImplementedException(); } }
        private sealed class PendingReplies { public bool TrySetResult(string id, bool success, out Guid entityId) { throw new NotImplementedException(); } }
        private sealed class PendingTokens { public void AddOrUpdate(Guid k, Guid v, TimeSpan t) { } public bool ContainsKey(Guid k) => false; public bool TryRemove(Guid k, out Guid v) { throw new NotImplementedException(); } public void Clear() { } }
        private PendingCache hash;
        private volatile bool waiting_settings;
        private readonly object returnDataSync = new object();
        private readonly List<OrderReturnRequest> return_data = new List<OrderReturnRequest>();
        private readonly object returnBookingDataSync = new object();
        private readonly List<OrderReturnRequest> return_booking_data = new List<OrderReturnRequest>();
        private readonly object update_booking_status_sync = new object();
        private PendingReplies update_booking_status;
        private PendingReplies closed_orders;
        private PendingReplies cashdeskSessions;
        private System.Diagnostics.Stopwatch _stopwatch;
        private PendingTokens logsToken;
        private System.Net.WebSockets.ClientWebSocket ws;

        private void Send(string message) { throw new NotImplementedException(); }
        private void FetchConfigToApply() { throw new NotImplementedException(); }
        private void ParseSettingsAndSave(Body data) { throw new NotImplementedException(); }
        internal static JToken GetCurrentConfig() { throw new NotImplementedException(); }
        internal static RemoteConfigResponse ApplyConfig(Models.Config config) { throw new NotImplementedException(); }
        private ITerminal FindTerminal(Guid terminalId) { throw new NotImplementedException(); }
        private Task<T> CallTerminalOperation<T>(ITerminal terminal, string operationName, string argument) { throw new NotImplementedException(); }
        private Task FillTerminalStates(List<TerminalInfo> terminals, IReadOnlyList<ITerminal> source) { throw new NotImplementedException(); }
        public void ReturnPayment(Guid orderId, decimal sum, string pointOfSaleName, ElsaviaData data, Guid cashierId, string cashierName, IViewManager viewManager) { throw new NotImplementedException(); }
        public void RefundBooking(IOrder order, decimal sum, string pointOfSaleName, ElsaviaData data, Guid cashierId, string cashierName) { throw new NotImplementedException(); }
        public static bool ConfirmManualReturn(Guid orderId, decimal sum, IViewManager viewManager, string message) { throw new NotImplementedException(); }
        private void CopyDirectoryFiltered(string source, string destination, bool detailed, int maxFiles) { throw new NotImplementedException(); }
        public Task<bool> NotifyOrderClosed(IOrder order) { throw new NotImplementedException(); }
        public Task<bool> NotifyCashdeskSession(ICafeSession session) { throw new NotImplementedException(); }
        public static readonly string[] TerminalOperations = { "GetConfig", "SetConfig", "GetState" };
        public static string HandleTerminalOperation(string operationName, string argument) { throw new NotImplementedException(); }

        // --- issue 6: bookings
        private const int HoldBookingCancelAttempts = 1;
        private bool CanCreateReserve(List<Guid> tableIds, DateTime end, DateTime start) { throw new NotImplementedException(); }
        private void CancelReserve(Guid reserveId, string reason) { throw new NotImplementedException(); }
        private bool ConfirmPrepayment(Request request, Response response) { throw new NotImplementedException(); }
        private sealed class cp { public Websocket yq; }
        private sealed partial class cq { public Guid reserveId; public cp zg; }
    }
}
