// Stand-in for the till program's API: the in-memory till (state, loading, integration, notifications).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.InMemory
{
    /// <summary>
    /// A plain in-memory till: the operations, integration and notification services a plug-in gets, plus the
    /// cashier's actions and test hooks (Till.Cashier.cs). One lock guards all of its state; notifications are
    /// raised after the lock is released, because subscribers call back into the till.
    /// </summary>
    public sealed partial class Till : IOperationService, IIntegrationService, INotificationService
    {
        private const string GuestName = "Гость 1";

        private readonly object sync = new object();
        private readonly List<Action> queued = new List<Action>();

        private readonly string hostVersion;
        private readonly CommonSettings commonSettings;
        private readonly TillData.LoyaltyData loyalty;
        private readonly List<TerminalsGroup> groups = new List<TerminalsGroup>();
        private readonly Terminal host;
        private readonly TerminalsGroup hostGroup;
        private readonly List<PointOfSale> pointsOfSale = new List<PointOfSale>();
        private readonly PointOfSale defaultPointOfSale;
        private readonly List<RestaurantSection> sections = new List<RestaurantSection>();
        private readonly Dictionary<Guid, Table> tables = new Dictionary<Guid, Table>();
        private readonly List<User> users = new List<User>();
        private readonly List<Client> clients = new List<Client>();
        private readonly Dictionary<Guid, Product> products = new Dictionary<Guid, Product>();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>();
        private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<Guid, Reserve> reserves = new Dictionary<Guid, Reserve>();
        private readonly HashSet<Guid> locked = new HashSet<Guid>();
        private readonly Dictionary<string, Func<string, string>> terminalOperations = new Dictionary<string, Func<string, string>>();
        private readonly List<IPaymentProcessor> paymentProcessors = new List<IPaymentProcessor>();
        private readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly List<TillMessage> messages = new List<TillMessage>();
        private readonly List<TillCheque> cheques = new List<TillCheque>();
        private readonly ReceiptPrinter printer = new ReceiptPrinter();

        private string dataStoragePath;
        private CafeSession cafeSession;
        private IScreen screen = new Screen("Orders");
        private IUser currentUser;
        private int lastOrderNumber;
        private int lastChequeNumber;
        private (Exception Error, int Times) fiscalFailure;
        private (Exception Error, int Times) paymentFailure;

        private readonly Subject<IScreen> screenChanged;
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged;
        private readonly Subject<ICafeSession> cafeSessionChanged;
        private readonly Subject<IRestaurantSection> restaurantSectionChanged;
        private readonly Subject<IPaymentType> paymentTypeChanged;

        public static Till FromJson(string json) => new Till(JsonConvert.DeserializeObject<TillData>(json));

        /// <summary>Loads a JSON file; a relative DataStorageFolder is taken from the file's folder.</summary>
        public static Till FromFile(string path) =>
            new Till(JsonConvert.DeserializeObject<TillData>(File.ReadAllText(path)), Path.GetDirectoryName(Path.GetFullPath(path)));

        public Till(TillData data, string baseDirectory = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            Log = new TillLog();
            ViewManager = new TillViewManager(Log);
            screenChanged = new Subject<IScreen>(nameof(ScreenChanged), Log);
            orderChanged = new Subject<EntityChangedEventArgs<IOrder>>(nameof(OrderChanged), Log);
            cafeSessionChanged = new Subject<ICafeSession>(nameof(CafeSessionChanged), Log);
            restaurantSectionChanged = new Subject<IRestaurantSection>(nameof(RestaurantSectionChanged), Log);
            paymentTypeChanged = new Subject<IPaymentType>(nameof(PaymentTypeChanged), Log);

            hostVersion = data.HostVersion ?? "1.0.0.0";
            dataStoragePath = data.DataStorageFolder != null
                ? Path.GetFullPath(Path.Combine(baseDirectory ?? Environment.CurrentDirectory, data.DataStorageFolder))
                : Path.Combine(Path.GetTempPath(), "brarovo-till", Guid.NewGuid().ToString("N"));
            commonSettings = new CommonSettings(data.CommonSettingsId);
            loyalty = data.Loyalty != null && data.Loyalty.ModuleId > 0 ? data.Loyalty : null;

            var groupsData = data.TerminalsGroups.Any(g => g.Terminals.Any())
                ? data.TerminalsGroups
                : new List<TillData.TerminalsGroupData> { new TillData.TerminalsGroupData { Name = "Группа касс", Terminals = { new TillData.TerminalData { Name = "Касса 1", Host = true, Main = true } } } };
            foreach (var g in groupsData)
            {
                var group = new TerminalsGroup(g.Id) { Name = g.Name };
                group.Terminals = g.Terminals.Select(t => new Terminal(t.Id) { Name = t.Name, Online = t.Online }).ToArray();
                group.MainTerminal = group.Terminals.Where((t, i) => g.Terminals[i].Main).FirstOrDefault();
                var hostIndex = g.Terminals.FindIndex(t => t.Host);
                if (hostIndex >= 0 && host == null)
                {
                    host = group.Terminals[hostIndex];
                    hostGroup = group;
                }
                groups.Add(group);
            }
            if (host == null)
            {
                hostGroup = groups.First(g => g.Terminals.Any());
                host = hostGroup.Terminals[0];
            }
            host.Online = true;

            var posData = data.PointsOfSale.Any() ? data.PointsOfSale : new List<TillData.PointOfSaleData> { new TillData.PointOfSaleData { Name = "Ресторан", Default = true } };
            foreach (var p in posData)
            {
                var cashRegister = new CashRegister(p.CashRegister?.Id ?? Guid.Empty) { Name = p.CashRegister?.Name ?? p.Name, IsOfdSupported = p.CashRegister?.IsOfdSupported ?? true };
                pointsOfSale.Add(new PointOfSale(p.Id) { Name = p.Name, LegalEntity = p.LegalEntity, CashRegister = cashRegister });
            }
            defaultPointOfSale = pointsOfSale[Math.Max(0, posData.FindIndex(p => p.Default))];

            foreach (var s in data.Sections)
            {
                var section = new RestaurantSection(s.Id)
                {
                    Name = s.Name,
                    FiscalChequeBeforePaymentEnabled = s.FiscalChequeBeforePayment,
                    TerminalsGroup = s.TerminalsGroupId == null ? hostGroup : Find(groups, s.TerminalsGroupId.Value, "Terminals group"),
                };
                var sectionTables = s.Tables.Select(t => new Table(t.Id) { Number = t.Number, Name = t.Name ?? "Стол " + t.Number, IsActive = t.IsActive, RestaurantSection = section }).ToArray();
                section.Tables = sectionTables;
                foreach (var table in sectionTables)
                    tables.Add(table.Id, table);
                sections.Add(section);
            }

            users.AddRange(data.Users.Select(u => new User(u.Id) { Name = u.Name, Pin = u.Pin, Card = u.Card, Phone = u.Phone }));
            currentUser = users.FirstOrDefault();
            clients.AddRange(data.Clients.Select(c => new Client(c.Id)
            {
                Name = c.Name,
                Comment = c.Comment,
                Phones = c.Phones.ToArray(),
                Emails = c.Emails.Select(e => (IClientEmail)new ClientEmail(e.Value, e.IsMain)).ToArray(),
                Card = c.Card,
                LoyaltyBalance = c.LoyaltyBalance,
            }));

            var productGroups = data.ProductGroups.Select(g => new ProductGroup(g.Id) { Name = g.Name }).ToList();
            foreach (var p in data.Products)
            {
                var product = new Product(p.Id)
                {
                    Name = p.Name,
                    Price = p.Price,
                    Group = p.GroupId == null ? null : Find(productGroups, p.GroupId.Value, "Product group"),
                    PointOfSale = p.PointOfSaleId == null ? defaultPointOfSale : Find(pointsOfSale, p.PointOfSaleId.Value, "Point of sale"),
                };
                products.Add(product.Id, product);
            }

            paymentTypes.AddRange(data.PaymentTypes.Select(NewPaymentType));

            var session = data.CafeSession ?? new TillData.CafeSessionData();
            cafeSession = new CafeSession(Guid.Empty)
            {
                Number = session.Number,
                OpenTime = session.OpenTime ?? DateTime.Now,
                CloseTime = session.Open ? (DateTime?)null : DateTime.Now,
            };

            foreach (var o in data.Orders)
                CreateOrderLocked(o);
            queued.Clear();
            Log.Info($"Till: loaded, this till is {host.Name} ({host.Id}) of {hostGroup.Name}, {sections.Count} sections, {tables.Count} tables, {products.Count} products, {orders.Count} open orders");
        }

        public TillLog Log { get; }
        public TillViewManager ViewManager { get; }

        /// <summary>Makes this till the one the plug-in sees through PluginContext.</summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Log = Log;
            PluginContext.Integration = this;
            PluginContext.Notifications = this;
        }

        // ---- integration

        /// <summary>The plug-in's data folder (created on demand); settable for tests.</summary>
        public string DataStoragePath
        {
            get { lock (sync) return dataStoragePath; }
            set { lock (sync) dataStoragePath = Path.GetFullPath(value); }
        }

        public string GetDataStorageDirectoryPath()
        {
            var path = DataStoragePath;
            Directory.CreateDirectory(path);
            return path;
        }

        public string GetHostVersion() => hostVersion;

        // ---- notifications

        public IObservable<IScreen> ScreenChanged => screenChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<ICafeSession> CafeSessionChanged => cafeSessionChanged;
        public IObservable<IRestaurantSection> RestaurantSectionChanged => restaurantSectionChanged;
        public IObservable<IPaymentType> PaymentTypeChanged => paymentTypeChanged;

        // ---- running changes under the lock

        private T Run<T>(Func<T> change)
        {
            try
            {
                lock (sync) return change();
            }
            finally
            {
                Flush();
            }
        }

        private void Run(Action change) => Run(() => { change(); return 0; });

        private T Read<T>(Func<T> read)
        {
            lock (sync) return read();
        }

        /// <summary>Raises the queued notifications; called with the lock released.</summary>
        private void Flush()
        {
            Action[] batch;
            lock (sync)
            {
                batch = queued.ToArray();
                queued.Clear();
            }
            foreach (var raise in batch)
                raise();
        }

        /// <summary>Records a change of an order (under the lock) and queues its notification.</summary>
        private void Touch(Order order, EntityEventType eventType = EntityEventType.Updated)
        {
            order.LastChangedTerminalId = host.Id;
            var args = new EntityChangedEventArgs<IOrder>(order, eventType);
            queued.Add(() => orderChanged.OnNext(args));
        }

        // ---- lookups and checks (under the lock)

        private static T Find<T>(IEnumerable<T> items, Guid id, string what) where T : class, IEntity =>
            items.FirstOrDefault(x => x.Id == id) ?? throw new EntityNotFoundException($"{what} {id} not found");

        private static Guid IdOf(IEntity entity, string name) => entity?.Id ?? throw new ArgumentNullException(name);

        private Order FindOrder(Guid id) => orders.TryGetValue(id, out var o) ? o : throw new EntityNotFoundException($"Order {id} not found");
        private Table FindTable(Guid id) => tables.TryGetValue(id, out var t) ? t : throw new EntityNotFoundException($"Table {id} not found");
        private Product FindProduct(Guid id) => products.TryGetValue(id, out var p) ? p : throw new EntityNotFoundException($"Product {id} not found");
        private Reserve FindReserve(Guid id) => reserves.TryGetValue(id, out var r) ? r : throw new EntityNotFoundException($"Reserve {id} not found");

        private void CheckNotLocked(Guid id, string what)
        {
            if (locked.Contains(id))
                throw new EntityAlreadyInUseException($"{what} is being edited on another terminal");
        }

        /// <summary>The order, if no other terminal is editing it.</summary>
        private Order Editable(IOrder order)
        {
            var o = FindOrder(IdOf(order, nameof(order)));
            CheckNotLocked(o.Id, $"Order {o.Number}");
            return o;
        }

        /// <summary>The order, if it is editable and neither closed nor deleted.</summary>
        private Order EditableOpen(IOrder order)
        {
            var o = Editable(order);
            if (!o.IsOpen)
                throw new ConstraintViolationException($"Order {o.Number} is {o.Status}");
            return o;
        }

        private Reserve EditableReserve(IReserve reserve)
        {
            var r = FindReserve(IdOf(reserve, nameof(reserve)));
            CheckNotLocked(r.Id, "Reserve");
            return r;
        }

        private void CheckCafeSessionOpen()
        {
            if (cafeSession == null || cafeSession.CloseTime != null)
                throw new ConstraintViolationException("Cafe session is closed");
        }

        private static PaymentItem FindPayment(Order order, IPaymentItem payment) =>
            (PaymentItem)order.Payments.FirstOrDefault(p => p.Id == IdOf(payment, nameof(payment)))
            ?? throw new EntityNotFoundException($"Payment {payment.Id} not found in order {order.Number}");

        private IPaymentProcessor ProcessorFor(IPaymentType type) =>
            type.PaymentSystemKey == null ? null : paymentProcessors.FirstOrDefault(p => p.PaymentSystemKey == type.PaymentSystemKey);

        private static IPointOfSale PointOfSaleOf(IOrderRootItem item) => ((RootItem)item).MainProduct.PointOfSale;

        /// <summary>The points of sale of the order's items, in the order they first appear.</summary>
        private List<IPointOfSale> PointsOfSaleOf(Order order) =>
            order.SplitPointOfSale != null
                ? new List<IPointOfSale> { order.SplitPointOfSale }
                : order.Items.Where(i => !i.Deleted).Select(PointOfSaleOf).Distinct().ToList();

        private IPointOfSale PointOfSaleOf(Order order) => PointsOfSaleOf(order).FirstOrDefault() ?? defaultPointOfSale;

        private PaymentType NewPaymentType(TillData.PaymentTypeData t) => new PaymentType(t.Id)
        {
            Name = t.Name,
            Kind = t.Kind,
            PrintCheque = t.PrintCheque,
            CanBeExternalProcessed = t.CanBeExternalProcessed,
            PaymentSystemKey = t.PaymentSystemKey,
        };

        // ---- creating orders and items (under the lock)

        private Order NewOrder(Guid id, IEnumerable<ITable> orderTables, IEnumerable<string> guestNames, IUser waiter)
        {
            if (orders.ContainsKey(id))
                throw new ConstraintViolationException($"Order {id} already exists");
            var names = guestNames?.ToList() ?? new List<string>();
            if (names.Count == 0)
                names.Add(GuestName);
            var order = new Order(id)
            {
                Number = ++lastOrderNumber,
                Status = OrderStatus.New,
                OpenTime = DateTime.Now,
                Waiter = waiter ?? currentUser,
                Tables = orderTables.ToArray(),
                Guests = names.Select(n => (IOrderGuest)new OrderGuest(Guid.Empty, n)).ToArray(),
            };
            orders.Add(order.Id, order);
            Touch(order, EntityEventType.Added);
            Log.Info($"Till: order {order.Number} ({order.Id}) opened on {string.Join(", ", order.Tables.Select(t => t.Name))}");
            return order;
        }

        private RootItem NewItem(Product product, decimal amount, Guid guestId, IEnumerable<ModifierItem> modifiers, Product secondary = null)
        {
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount), "The amount must be positive");
            var mods = (modifiers ?? Enumerable.Empty<ModifierItem>()).Cast<IOrderModifierItem>().ToArray();
            if (secondary == null)
                return new ProductItem { Product = product, Price = product.Price, Amount = amount, GuestId = guestId, AssignedModifiers = mods };
            return new CompoundItem
            {
                PrimaryComponent = new CompoundComponent(product, product.Price / 2),
                SecondaryComponent = new CompoundComponent(secondary, secondary.Price / 2),
                CommonModifiers = mods,
                Amount = amount,
                GuestId = guestId,
            };
        }

        private Order CreateOrderLocked(TillData.OrderData data)
        {
            var orderTables = data.TableIds.Select(FindTable).ToArray();
            var waiter = data.WaiterId == null ? null : Find(users, data.WaiterId.Value, "User");
            var items = data.Items.Select(i => (Data: i, Product: FindProduct(i.ProductId),
                Secondary: i.SecondaryProductId == null ? null : FindProduct(i.SecondaryProductId.Value),
                Modifiers: i.Modifiers.Select(m => new ModifierItem(FindProduct(m.ProductId), m.Amount)).ToList())).ToList();
            var bad = items.FirstOrDefault(i => i.Data.Guest < 0 || i.Data.Guest >= Math.Max(1, data.Guests.Count) || i.Data.Amount <= 0);
            if (bad.Data != null)
                throw new ArgumentException($"Order item of {bad.Product.Name}: no guest {bad.Data.Guest} or amount {bad.Data.Amount} not positive");
            var order = NewOrder(data.Id, orderTables, data.Guests, waiter);
            order.Comment = data.Comment;
            foreach (var i in items)
                order.Items = order.Items.With(NewItem(i.Product, i.Data.Amount, order.Guests[i.Data.Guest].Id, i.Modifiers, i.Secondary));
            return order;
        }

        /// <summary>Prints a fiscal cheque on the cash register (or fails as a test asked); returns its number.</summary>
        private string PrintFiscalCheque(Order order, IPointOfSale pointOfSale, bool refund)
        {
            var failure = Take(ref fiscalFailure);
            if (failure != null)
            {
                Log.Warn($"Till: the fiscal register failed on order {order.Number}: {failure.Message}");
                throw failure;
            }
            var cheque = new TillCheque
            {
                OrderId = order.Id,
                Number = (++lastChequeNumber).ToString(),
                IsRefund = refund,
                Sum = refund ? order.Payments.Sum(p => p.Sum) : order.ResultSum,
                CashRegister = pointOfSale.CashRegister?.Name,
                Time = DateTime.Now,
            };
            cheques.Add(cheque);
            Log.Info($"Till: {(refund ? "refund" : "fiscal")} cheque {cheque.Number} printed for order {order.Number}, sum {cheque.Sum}, register {cheque.CashRegister}");
            return cheque.Number;
        }

        private static Exception Take(ref (Exception Error, int Times) failure)
        {
            if (failure.Error == null || failure.Times <= 0)
                return null;
            var error = failure.Error;
            failure.Times--;
            if (failure.Times == 0)
                failure.Error = null;
            return error;
        }
    }
}
