// Stand-in for the till program's API: the restaurant data the in-memory till is loaded from (JSON, see example/restaurant.json).
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.InMemory
{
    /// <summary>
    /// The in-memory till's data. JSON field names are these property names in camelCase (Newtonsoft matches them
    /// case-insensitively). Ids may be left out where nothing refers to them.
    /// </summary>
    public sealed class TillData
    {
        public string HostVersion { get; set; }
        /// <summary>The plug-in's data folder; relative to the JSON file's folder. Null: a new temp folder.</summary>
        public string DataStorageFolder { get; set; }
        public Guid CommonSettingsId { get; set; }
        public CafeSessionData CafeSession { get; set; } = new CafeSessionData();
        /// <summary>Exactly one terminal over all groups should have Host = true (else the first terminal is this till).</summary>
        public List<TerminalsGroupData> TerminalsGroups { get; set; } = new List<TerminalsGroupData>();
        /// <summary>The first point of sale (or the one with Default = true) takes products that name none.</summary>
        public List<PointOfSaleData> PointsOfSale { get; set; } = new List<PointOfSaleData>();
        public List<SectionData> Sections { get; set; } = new List<SectionData>();
        public List<UserData> Users { get; set; } = new List<UserData>();
        public List<ClientData> Clients { get; set; } = new List<ClientData>();
        public List<ProductGroupData> ProductGroups { get; set; } = new List<ProductGroupData>();
        public List<ProductData> Products { get; set; } = new List<ProductData>();
        public List<PaymentTypeData> PaymentTypes { get; set; } = new List<PaymentTypeData>();
        /// <summary>Orders open when the till starts.</summary>
        public List<OrderData> Orders { get; set; } = new List<OrderData>();
        /// <summary>The loyalty module (another plug-in) reached through CallExternalOperation; null: none.</summary>
        public LoyaltyData Loyalty { get; set; }

        public sealed class CafeSessionData
        {
            public bool Open { get; set; } = true;
            public int Number { get; set; } = 1;
            public DateTime? OpenTime { get; set; }
        }

        public sealed class TerminalsGroupData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public List<TerminalData> Terminals { get; set; } = new List<TerminalData>();
        }

        public sealed class TerminalData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            /// <summary>This till.</summary>
            public bool Host { get; set; }
            /// <summary>The group's main terminal.</summary>
            public bool Main { get; set; }
            public bool Online { get; set; } = true;
        }

        public sealed class PointOfSaleData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string LegalEntity { get; set; }
            public bool Default { get; set; }
            public CashRegisterData CashRegister { get; set; } = new CashRegisterData();
        }

        public sealed class CashRegisterData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public bool IsOfdSupported { get; set; } = true;
        }

        public sealed class SectionData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            /// <summary>Null: this till's group.</summary>
            public Guid? TerminalsGroupId { get; set; }
            public bool FiscalChequeBeforePayment { get; set; }
            public List<TableData> Tables { get; set; } = new List<TableData>();
        }

        public sealed class TableData
        {
            public Guid Id { get; set; }
            public int Number { get; set; }
            /// <summary>Null: "Стол {Number}".</summary>
            public string Name { get; set; }
            public bool IsActive { get; set; } = true;
        }

        public sealed class UserData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Pin { get; set; }
            public string Card { get; set; }
            public string Phone { get; set; }
        }

        public sealed class ClientData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Comment { get; set; }
            public List<string> Phones { get; set; } = new List<string>();
            public List<EmailData> Emails { get; set; } = new List<EmailData>();
            /// <summary>Loyalty card number (the loyalty module finds clients by it).</summary>
            public string Card { get; set; }
            /// <summary>Bonus balance in the loyalty module; null: the client is not in the loyalty programme.</summary>
            public decimal? LoyaltyBalance { get; set; }
        }

        public sealed class EmailData
        {
            public string Value { get; set; }
            public bool IsMain { get; set; }
        }

        public sealed class ProductGroupData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }

        public sealed class ProductData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
            public Guid? PointOfSaleId { get; set; }
            public Guid? GroupId { get; set; }
        }

        public sealed class PaymentTypeData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public PaymentTypeKind Kind { get; set; }
            public bool PrintCheque { get; set; } = true;
            public bool CanBeExternalProcessed { get; set; }
            /// <summary>Key of the payment processor (a plug-in) that processes this type, or null.</summary>
            public string PaymentSystemKey { get; set; }
        }

        public sealed class OrderData
        {
            public Guid Id { get; set; }
            public List<Guid> TableIds { get; set; } = new List<Guid>();
            public Guid? WaiterId { get; set; }
            /// <summary>Guest names; none: one guest "Гость 1".</summary>
            public List<string> Guests { get; set; } = new List<string>();
            public string Comment { get; set; }
            public List<OrderItemData> Items { get; set; } = new List<OrderItemData>();
        }

        public sealed class OrderItemData
        {
            public Guid ProductId { get; set; }
            public decimal Amount { get; set; } = 1;
            /// <summary>Index into the order's guests.</summary>
            public int Guest { get; set; }
            /// <summary>Set: a compound item whose halves are ProductId and this product.</summary>
            public Guid? SecondaryProductId { get; set; }
            /// <summary>Modifiers, per unit of the item.</summary>
            public List<ModifierData> Modifiers { get; set; } = new List<ModifierData>();
        }

        public sealed class ModifierData
        {
            public Guid ProductId { get; set; }
            public decimal Amount { get; set; } = 1;
        }

        public sealed class LoyaltyData
        {
            public int ModuleId { get; set; }
            /// <summary>The programme's name, answered to LoyaltySettings.</summary>
            public string Name { get; set; }
        }
    }
}
