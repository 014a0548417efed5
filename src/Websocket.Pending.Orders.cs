// PLACEHOLDER (issue 5): signatures only, replaced by the real members. Not to stay on main.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        private List<IOrder> GetAllOrders(Guid? tableId) { throw new NotImplementedException(); }
        private Models.Order ConvertToOrder(IOrder order, string pointOfSaleName = null, Guid? parentOrderId = null, bool includeDeletedItems = false, bool isBeingPaid = false, List<Classificator> classificators = null) { throw new NotImplementedException(); }
        private List<Models.Order> GetOrderResultWithLoyalty(List<Models.Order> orders) { throw new NotImplementedException(); }
        private IOrder CreateOrder(List<CreateItem> items, List<string> guestNames, List<ITable> tables = null, IClient client = null, IUser waiter = null) { throw new NotImplementedException(); }
        private void ValidateOrderState(Body body, string requestId, Response response, IOperationService operations, bool isPayment, ref IOrder order) { throw new NotImplementedException(); }
        private void ValidateOrderSum(decimal sum, decimal bonusToApply, ref IOrder order) { throw new NotImplementedException(); }
        private bool ValidateRequestedItems(Body body, Response response, IOrder order, IEnumerable<IOrder> originOrders) { throw new NotImplementedException(); }
        private IOrder ValidateReserve(IOrder order) { throw new NotImplementedException(); }
        private void ClearNotELSAVIAPayments(IOrder order) { throw new NotImplementedException(); }
        private IOrder SetPayments(Request request, Body body, IOperationService operations, Guid orderId, string pointOfSaleName) { throw new NotImplementedException(); }
        private void SetLoyality(Response response, Body body, IOperationService operations, Guid orderId, IOrder order, decimal bonusToApply) { throw new NotImplementedException(); }
        private ChequeAdditionalInfo SetChequeAdditionalInfo(Body body, IOrder order) { throw new NotImplementedException(); }
        private bool IsFiscalChequeBeforePaymentEnabled(IOrder order) { throw new NotImplementedException(); }
        private void PayOrder(IOperationService operations, IOrder order, ChequeAdditionalInfo chequeAdditionalInfo) { throw new NotImplementedException(); }
        private void PrintFiscalChequeBeforePayment(IOperationService operations, IOrder order, CheckSplitOrderResult needToSplitBeforePayment, ChequeAdditionalInfo chequeAdditionalInfo) { throw new NotImplementedException(); }
        private void ClearPaymentsAddedInRequest(Guid orderId, HashSet<Guid> prepaidGuids) { throw new NotImplementedException(); }
        private IOrder MoveProductItemToDestOrder(Body body, IOperationService operations, IOrder order, IOrder destOrder) { throw new NotImplementedException(); }
        private bool ProcessSplitChildOrdersOnPayment(Request request, Response response, Body body, IOperationService operations, List<Guid> childOrderIds, ExternalData childOrderExternalData, ChequeAdditionalInfo chequeAdditionalInfo, ref bool cacheResult) { throw new NotImplementedException(); }
        private bool ProcessSplitChildOrders(Request request, Response response, Body body, IOperationService operations, Guid parentOrderId, List<Guid> childOrderIds, ExternalData childOrderExternalData, ChequeAdditionalInfo chequeAdditionalInfo, ref bool cacheResult) { throw new NotImplementedException(); }
    }
}
