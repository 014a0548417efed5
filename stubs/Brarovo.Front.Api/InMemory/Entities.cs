// Stand-in for the till program's API: the in-memory till's entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.InMemory
{
    // The entities are live objects that the till changes under its lock. Their lists are
    // arrays that are replaced as a whole on every change, so a reader on another thread always
    // sees a complete list and never a list that is being changed.
    internal abstract class Entity : IEntity
    {
        protected Entity(Guid id)
        {
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
        }

        public Guid Id { get; }
    }

    internal sealed class User : Entity, IUser
    {
        public User(Guid id) : base(id) { }
        public string Name { get; set; }
        public string Card { get; set; }
        public string Phone { get; set; }
        internal string Pin;
    }

    internal sealed class Credentials : ICredentials
    {
        public Credentials(IUser user) { User = user; }
        public IUser User { get; }
    }

    internal sealed class ClientEmail : IClientEmail
    {
        public ClientEmail(string value, bool isMain) { Value = value; IsMain = isMain; }
        public string Value { get; }
        public bool IsMain { get; }
    }

    internal sealed class Client : Entity, IClient
    {
        public Client(Guid id) : base(id) { }
        public string Name { get; set; }
        public string Comment { get; set; }
        public IReadOnlyList<string> Phones { get; set; } = new string[0];
        public IReadOnlyList<IClientEmail> Emails { get; set; } = new IClientEmail[0];
        public DateTime? Birthday { get; set; }
        internal string Card;
        internal decimal? LoyaltyBalance;
    }

    internal sealed class CommonSettings : Entity, ICommonSettings
    {
        public CommonSettings(Guid id) : base(id) { }
    }

    internal sealed class CafeSession : Entity, ICafeSession
    {
        public CafeSession(Guid id) : base(id) { }
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    internal sealed class ProductGroup : Entity, IProductGroup
    {
        public ProductGroup(Guid id) : base(id) { }
        public string Name { get; set; }
    }

    internal sealed class Product : Entity, IProduct
    {
        public Product(Guid id) : base(id) { }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public IProductGroup Group { get; set; }
        /// <summary>Where the product is sold (the default point of sale when the data names none).</summary>
        public IPointOfSale PointOfSale { get; set; }
    }

    internal sealed class CashRegister : Entity, ICashRegisterInfo
    {
        public CashRegister(Guid id) : base(id) { }
        public string Name { get; set; }
        public bool IsOfdSupported { get; set; }
    }

    internal sealed class PointOfSale : Entity, IPointOfSale
    {
        public PointOfSale(Guid id) : base(id) { }
        public string Name { get; set; }
        public string LegalEntity { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
    }

    internal sealed class Terminal : Entity, ITerminal
    {
        public Terminal(Guid id) : base(id) { }
        public string Name { get; set; }
        internal volatile bool Online = true;
    }

    internal sealed class TerminalsGroup : Entity, ITerminalsGroup
    {
        public TerminalsGroup(Guid id) : base(id) { }
        public string Name { get; set; }
        public ITerminal MainTerminal { get; set; }
        internal Terminal[] Terminals = new Terminal[0];
    }

    internal sealed class Table : Entity, ITable
    {
        public Table(Guid id) : base(id) { }
        public string Name { get; set; }
        public int Number { get; set; }
        public bool IsActive { get; set; } = true;
        public IRestaurantSection RestaurantSection { get; set; }
    }

    internal sealed class RestaurantSection : Entity, IRestaurantSection
    {
        public RestaurantSection(Guid id) : base(id) { }
        public string Name { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new ITable[0];
        public ITerminalsGroup TerminalsGroup { get; set; }
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
    }

    internal sealed class PaymentType : Entity, IPaymentType
    {
        public PaymentType(Guid id) : base(id) { }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool PrintCheque { get; set; }
        public bool CanBeExternalProcessed { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    internal sealed class PaymentItem : Entity, IPaymentItem
    {
        public PaymentItem(Guid id) : base(id) { }
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentItemStatus Status { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedAsDiscount { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedLocally { get; set; }
        public IPaymentItemAdditionalData AdditionalData { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }

    internal sealed class OrderGuest : Entity, IOrderGuest
    {
        public OrderGuest(Guid id, string name) : base(id) { Name = name; }
        public string Name { get; }
    }

    internal sealed class ModifierItem : Entity, IOrderModifierItem
    {
        public ModifierItem(Product product, decimal amount) : base(Guid.Empty)
        {
            Product = product;
            ProductGroup = product.Group;
            Amount = amount;
            Price = product.Price;
        }

        public IProduct Product { get; }
        public IProductGroup ProductGroup { get; }
        public decimal Amount { get; }
        public decimal Price { get; }
        internal ModifierItem Copy() => new ModifierItem((Product)Product, Amount);
    }

    internal abstract class RootItem : Entity, IOrderRootItem
    {
        protected RootItem() : base(Guid.Empty) { }
        public Guid GuestId { get; set; }
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public abstract decimal ResultSum { get; }
        /// <summary>The product that decides the item's point of sale.</summary>
        internal abstract Product MainProduct { get; }

        // Modifier amounts are per unit of the item, so splitting a line keeps the total.
        protected static decimal Sum(IEnumerable<IOrderModifierItem> modifiers) => modifiers.Sum(m => m.Price * m.Amount);
    }

    internal sealed class ProductItem : RootItem, IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
        public override decimal ResultSum => (Price + Sum(AssignedModifiers)) * Amount;
        internal override Product MainProduct => (Product)Product;
    }

    internal sealed class CompoundComponent : Entity, IOrderCompoundItemComponent
    {
        public CompoundComponent(Product product, decimal price) : base(Guid.Empty) { Product = product; Price = price; }
        public IProduct Product { get; }
        public decimal Price { get; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new IOrderModifierItem[0];
    }

    /// <summary>A dish made of halves (e.g. a half-and-half pizza): each half costs half its product's price.</summary>
    internal sealed class CompoundItem : RootItem, IOrderCompoundItem
    {
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new IOrderModifierItem[0];

        public override decimal ResultSum
        {
            get
            {
                var unit = PrimaryComponent.Price + Sum(PrimaryComponent.Modifiers) + Sum(CommonModifiers);
                if (SecondaryComponent != null)
                    unit += SecondaryComponent.Price + Sum(SecondaryComponent.Modifiers);
                return unit * Amount;
            }
        }

        internal override Product MainProduct => (Product)PrimaryComponent.Product;
    }

    internal sealed class Order : Entity, IOrder
    {
        public Order(Guid id) : base(id) { }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public string Comment { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new ITable[0];
        public IReadOnlyList<IOrderGuest> Guests { get; set; } = new IOrderGuest[0];
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new IOrderRootItem[0];
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new Guid[0];
        public decimal FullSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        public decimal ResultSum => FullSum;
        public bool IsBanquetOrder { get; set; }
        public Guid? ReserveId { get; set; }
        public bool WasPrepaid { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }
        public IReadOnlyList<string> FiscalChequeNumbers { get; set; } = new string[0];
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
        public Guid LastChangedTerminalId { get; set; }

        // Till-side state, not part of the API (fields, so JSON serialisation leaves them out).
        internal Dictionary<string, string> ExternalData = new Dictionary<string, string>();
        internal IPointOfSale SplitPointOfSale;
        internal Order[] SplitChildren;

        internal bool IsOpen => Status == OrderStatus.New || Status == OrderStatus.Bill;
    }

    internal sealed class Reserve : Entity, IReserve
    {
        public Reserve(Guid id) : base(id) { }
        public ReserveStatus Status { get; set; }
        public IOrder Order { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public int GuestsCount { get; set; }
        public string Comment { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new ITable[0];
        public IClient Client { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public string RemoveComment { get; set; }
    }

    internal class Screen : IScreen
    {
        public Screen(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    internal class OrderScreen : Screen, IScreenWithOrder
    {
        public OrderScreen(IOrder order, string name = "Order") : base(name) { Order = order; }
        public IOrder Order { get; }
    }

    internal sealed class OrderPayScreen : OrderScreen, IOrderPayScreen
    {
        public OrderPayScreen(IOrder order) : base(order, "Payment") { }
    }

    internal sealed class PaymentDataContext : IPaymentDataContext { }

    internal sealed class ReceiptPrinter : IReceiptPrinter { }

    internal static class Lists
    {
        public static T[] With<T>(this IReadOnlyList<T> list, T item) => list.Concat(new[] { item }).ToArray();
        public static T[] Without<T>(this IReadOnlyList<T> list, T item) => list.Where(x => !ReferenceEquals(x, item)).ToArray();
    }
}
