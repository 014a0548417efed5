// Stand-in for the till program's API: the entities a plug-in reads.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }

    public interface IClient : IEntity
    {
        string Name { get; }
        string Comment { get; }
        IReadOnlyList<string> Phones { get; }
        IReadOnlyList<IClientEmail> Emails { get; }
    }

    public interface IClientEmail
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface ICommonSettings : IEntity { }

    /// <summary>The cash (cafe) session of the till.</summary>
    public interface ICafeSession : IEntity
    {
        int Number { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser : IEntity
    {
        string Name { get; }
        string Card { get; }
        string Phone { get; }
    }

    /// <summary>What a write operation runs under; returned by AuthenticateByPin.</summary>
    public interface ICredentials
    {
        IUser User { get; }
    }
}

namespace Brarovo.Front.Api.Data.Nomenclature
{
    public interface IProduct : IEntity
    {
        string Name { get; }
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale : IEntity
    {
        string Name { get; }
        ICashRegisterInfo CashRegister { get; }
    }

    public interface ITerminal : IEntity
    {
        string Name { get; }
    }

    public interface ITerminalsGroup : IEntity
    {
        string Name { get; }
        ITerminal MainTerminal { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface ITable : IEntity
    {
        string Name { get; }
        int Number { get; }
        bool IsActive { get; }
        IRestaurantSection RestaurantSection { get; }
    }

    public interface IRestaurantSection : IEntity
    {
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
        ITerminalsGroup TerminalsGroup { get; }
        bool FiscalChequeBeforePaymentEnabled { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public enum ReserveStatus { New, Started, Closed }

    public enum ReserveCancelReason { ClientRefused, ClientNotAppeared, Other }

    public interface IReserve : IEntity
    {
        ReserveStatus Status { get; }
        IOrder Order { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        int GuestsCount { get; }
        string Comment { get; }
        IReadOnlyList<ITable> Tables { get; }
        IClient Client { get; }
    }
}

namespace Brarovo.Front.Api.Data.DataTransferObjects
{
    public sealed class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public sealed class EmailDto
    {
        public string EmailValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum PaymentItemStatus { New, Confirmed, Failed }

    /// <summary>The status names that payment checks use.</summary>
    public static class PaymentStatus
    {
        public const PaymentItemStatus Confirmed = PaymentItemStatus.Confirmed;
    }

    public enum CheckSplitRequiredResult { NotRequired, NeedToSplit, AlreadySplitted }

    public sealed class CheckSplitOrderResult
    {
        public CheckSplitOrderResult(CheckSplitRequiredResult checkSplitRequiredResult, IPointOfSale pointOfSale)
        {
            CheckSplitRequiredResult = checkSplitRequiredResult;
            PointOfSale = pointOfSale;
        }

        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
        public IPointOfSale PointOfSale { get; }
    }

    /// <summary>What the fiscal cheque carries besides the order: the buyer's contacts.</summary>
    public sealed class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool needReceipt, string buyerPhone, string buyerEmail, string buyerName, string buyerInn, bool isInternetPayment)
        {
            NeedReceipt = needReceipt;
            BuyerPhone = buyerPhone;
            BuyerEmail = buyerEmail;
            BuyerName = buyerName;
            BuyerInn = buyerInn;
            IsInternetPayment = isInternetPayment;
        }

        public bool NeedReceipt { get; }
        public string BuyerPhone { get; }
        public string BuyerEmail { get; }
        public string BuyerName { get; }
        public string BuyerInn { get; }
        public bool IsInternetPayment { get; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        string Comment { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        bool IsBanquetOrder { get; }
        Guid? ReserveId { get; }
        bool WasPrepaid { get; }
        bool IsFiscalizedBeforePayment { get; }
        IReadOnlyList<string> FiscalChequeNumbers { get; }
        ChequeAdditionalInfo ChequeAdditionalInfo { get; }
        Guid LastChangedTerminalId { get; }
    }

    public interface IDeliveryOrder : IOrder { }

    public interface IOrderGuest : IEntity
    {
        string Name { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        Guid GuestId { get; }
        bool Deleted { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IEntity
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External, LoyaltyCard }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool PrintCheque { get; }
        bool CanBeExternalProcessed { get; }
        /// <summary>Key of the payment processor that processes this type, or null.</summary>
        string PaymentSystemKey { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentItemStatus Status { get; }
        bool IsPrepay { get; }
        bool IsProcessedAsDiscount { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedLocally { get; }
        IPaymentItemAdditionalData AdditionalData { get; }
        IPointOfSale PointOfSale { get; }
    }

    public interface IPaymentItemAdditionalData { }

    public sealed class CardPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public CardPaymentItemAdditionalData(string cardNumber, string cardTrack, string transactionId)
        {
            CardNumber = cardNumber;
            CardTrack = cardTrack;
            TransactionId = transactionId;
        }

        public string CardNumber { get; }
        public string CardTrack { get; }
        public string TransactionId { get; }
    }

    public sealed class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public interface IPaymentDataContext { }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo : IEntity
    {
        string Name { get; }
        bool IsOfdSupported { get; }
    }

    public class BeforeDoChequeActionResult { }

    public class CashRegisterChequeExtensions { }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class PostResult
    {
        public bool Success { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeCardPayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public class ChequeTask
    {
        public Guid CashierId { get; set; }
        public string CashierName { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
    }

    public class Ffd11CorrectionTask : ChequeTask { }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderPayScreen : IScreenWithOrder { }
}

// Namespaces the plug-in imports without using a type from them.
namespace Brarovo.Front.Api.Data.Servers { internal static class NamespaceMarker { } }
namespace Brarovo.Front.Api.Data.Settings { internal static class NamespaceMarker { } }
namespace Brarovo.Front.Api.Data.Terminal { internal static class NamespaceMarker { } }
namespace Brarovo.Front.Api.Data.View { internal static class NamespaceMarker { } }
namespace Brarovo.Front.Api.Data.User { internal static class NamespaceMarker { } }
