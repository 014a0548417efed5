// Stand-in for the till program's API: the operations a plug-in may run on the till.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;

namespace Brarovo.Front.Api
{
    public interface IOperationService
    {
        // orders
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders();
        void ChangeOrderComment(string comment, IOrder order, ICredentials credentials);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void MoveOrderItemToAnotherOrder(IOrderRootItem item, IOrder sourceOrder, IOrderGuest destGuest, IOrder destOrder, ICredentials credentials);
        IOrderProductItem SplitOrderItem(IOrderProductItem item, decimal amount, IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        // payments, cheques
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        IPaymentItem AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo, IPointOfSale pointOfSale = null);
        void PayOrder(IOrder order, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);
        void SetChequeAdditionalInfo(ChequeAdditionalInfo chequeAdditionalInfo, IOrder order, ICredentials credentials);
        CheckSplitOrderResult NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);

        // reserves, banquets, edit sessions
        IReserve GetReserveById(Guid reserveId);
        IReserve TryGetReserveById(Guid reserveId);
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);
        void RemoveReserve(IReserve reserve, string comment, ICredentials credentials);
        void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        IEntitiesSubmitResult SubmitChanges(IEditSession editSession, ICredentials credentials);

        // restaurant, nomenclature
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ITable GetTableById(Guid tableId);
        IProduct GetProductById(Guid productId);
        ICommonSettings GetCommonSettings();
        byte[] GetErrorLogs();

        // clients
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient GetClientById(Guid clientId);
        IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string comment, DateTime? birthday, ICredentials currentEmployee);
        void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials);

        // security
        ICredentials AuthenticateByPin(string pin);

        // terminals
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup terminalsGroup);
        /// <summary>Registers a plug-in operation that other terminals of the group may call on this one.</summary>
        IDisposable RegisterTerminalOperation(string operationName, Func<string, string> handler);
        /// <summary>Runs a plug-in operation on a terminal of the group; an unreachable terminal raises ExternalOperationCallingException.</summary>
        string CallTerminalOperation(ITerminal terminal, string operationName, string argument);

        // other plug-ins, processors
        TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string moduleName, string operationName, TInput input, ICredentials credentials = null);
        IDisposable RegisterPaymentProcessor(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);

        // messages on the till screen
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source, TimeSpan? duration = null);
        void AddNotificationMessage(string message, string source);
    }
}
