// Stand-in for the till program's API: the in-memory till's operations (IOperationService).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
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
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.InMemory
{
    public sealed partial class Till
    {
        // ---- orders

        public IOrder GetOrderById(Guid orderId) => Read(() => FindOrder(orderId));

        public IOrder TryGetOrderById(Guid orderId) => Read(() => orders.TryGetValue(orderId, out var o) ? o : null);

        /// <summary>All orders in every status, by number.</summary>
        public IReadOnlyList<IOrder> GetOrders() => Read(() => orders.Values.OrderBy(o => o.Number).ToArray<IOrder>());

        public void ChangeOrderComment(string comment, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = EditableOpen(order);
            o.Comment = comment;
            Touch(o);
        });

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials) => Run(() =>
        {
            var o = EditableOpen(order);
            var c = Find(clients, IdOf(client, nameof(client)), "Client");
            if (!o.CustomerIds.Contains(c.Id))
                o.CustomerIds = o.CustomerIds.With(c.Id);
            Touch(o);
        });

        public void MoveOrderItemToAnotherOrder(IOrderRootItem item, IOrder sourceOrder, IOrderGuest destGuest, IOrder destOrder, ICredentials credentials) => Run(() =>
        {
            var source = EditableOpen(sourceOrder);
            var dest = EditableOpen(destOrder);
            if (source == dest)
                throw new ArgumentException("The source and destination orders are the same");
            var moved = (RootItem)source.Items.FirstOrDefault(i => i.Id == IdOf(item, nameof(item)))
                ?? throw new EntityNotFoundException($"Item {item.Id} not found in order {source.Number}");
            var guest = destGuest == null
                ? dest.Guests.FirstOrDefault()
                : dest.Guests.FirstOrDefault(g => g.Id == destGuest.Id) ?? throw new EntityNotFoundException($"Guest {destGuest.Id} not found in order {dest.Number}");
            if (guest == null)
            {
                guest = new OrderGuest(Guid.Empty, GuestName);
                dest.Guests = dest.Guests.With(guest);
            }
            source.Items = source.Items.Without<IOrderRootItem>(moved);
            moved.GuestId = guest.Id;
            dest.Items = dest.Items.With<IOrderRootItem>(moved);
            Touch(source);
            Touch(dest);
        });

        /// <summary>The line keeps Amount - amount; a new line with amount of the same product, price and modifiers is returned.</summary>
        public IOrderProductItem SplitOrderItem(IOrderProductItem item, decimal amount, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = EditableOpen(order);
            var line = o.Items.OfType<ProductItem>().FirstOrDefault(i => i.Id == IdOf(item, nameof(item)) && !i.Deleted)
                ?? throw new EntityNotFoundException($"Item {item.Id} not found in order {o.Number}");
            if (amount <= 0 || amount >= line.Amount)
                throw new ArgumentOutOfRangeException(nameof(amount), $"Cannot split {amount} off a line of {line.Amount}");
            var part = new ProductItem
            {
                Product = line.Product,
                Price = line.Price,
                Amount = amount,
                GuestId = line.GuestId,
                AssignedModifiers = line.AssignedModifiers.Select(m => (IOrderModifierItem)((ModifierItem)m).Copy()).ToArray(),
            };
            line.Amount -= amount;
            var items = o.Items.ToList();
            items.Insert(items.IndexOf(line) + 1, part);
            o.Items = items.ToArray();
            Touch(o);
            return (IOrderProductItem)part;
        });

        /// <summary>Overwrites the value under the key; works on closed and deleted orders too.</summary>
        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = Editable(order);
            var value = item?.Value;
            if (o.ExternalData.TryGetValue(key ?? throw new ArgumentNullException(nameof(key)), out var old) && old == value)
                return;
            o.ExternalData[key] = value;
            Touch(o);
        });

        public string TryGetOrderExternalDataByKey(IOrder order, string key) => Read(() =>
            order != null && key != null && orders.TryGetValue(order.Id, out var o) && o.ExternalData.TryGetValue(key, out var value) ? value : null);

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = Editable(order);
            if (key != null && o.ExternalData.Remove(key))
                Touch(o);
        });

        // ---- payments, cheques

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Read(() => paymentTypes.ToArray<IPaymentType>());

        public IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Run(() => AddPayment(EditableOpen(order), paymentType, sum, additionalData, false));

        public IPaymentItem AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Run(() => AddPayment(EditableOpen(order), paymentType, sum, additionalData, true));

        private PaymentItem AddPayment(Order order, IPaymentType paymentType, decimal sum, IPaymentItemAdditionalData additionalData, bool prepay)
        {
            var type = Find(paymentTypes, IdOf(paymentType, nameof(paymentType)), "Payment type");
            var payment = new PaymentItem(Guid.Empty)
            {
                Type = type,
                Sum = sum,
                Status = PaymentItemStatus.New,
                IsPrepay = prepay,
                IsProcessedAsDiscount = type.Kind == PaymentTypeKind.LoyaltyCard,
                AdditionalData = additionalData,
                PointOfSale = PointOfSaleOf(order),
            };
            order.Payments = order.Payments.With<IPaymentItem>(payment);
            Touch(order);
            Log.Info($"Till: {(prepay ? "prepayment" : "payment")} {type.Name} {sum} added to order {order.Number}");
            return payment;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = EditableOpen(order);
            var payment = FindPayment(o, paymentItem);
            o.Payments = o.Payments.Without<IPaymentItem>(payment);
            Touch(o);
            Log.Info($"Till: payment {payment.Type.Name} {payment.Sum} deleted from order {o.Number}");
        });

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo, IPointOfSale pointOfSale = null) => Run(() =>
        {
            CheckCafeSessionOpen();
            var o = EditableOpen(order);
            var payment = FindPayment(o, paymentItem);
            payment.IsPrepay = true;
            payment.Status = PaymentItemStatus.Confirmed;
            payment.IsProcessedExternally = true;
            if (pointOfSale != null)
                payment.PointOfSale = Find(pointsOfSale, pointOfSale.Id, "Point of sale");
            if (chequeAdditionalInfo != null)
                o.ChequeAdditionalInfo = chequeAdditionalInfo;
            o.WasPrepaid = true;
            Touch(o);
            Log.Info($"Till: prepayment {payment.Type.Name} {payment.Sum} of order {o.Number} confirmed");
        });

        /// <summary>The plug-in's own close: as the cashier's, but with no view manager (see CloseOrder).</summary>
        public void PayOrder(IOrder order, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo)
        {
            CloseOrder(IdOf(order, nameof(order)), credentials?.User ?? Read(() => currentUser), chequeAdditionalInfo, null);
        }

        /// <summary>
        /// Closes an order: its unprocessed payments go through their payment processors (CanPaySilently → PaySilently,
        /// else Pay with the view manager, which is null for the plug-in's own PayOrder), then the fiscal cheque is
        /// printed unless the order was fiscalized before payment, the payments are confirmed and the order closed.
        /// </summary>
        private void CloseOrder(Guid orderId, IUser cashier, ChequeAdditionalInfo chequeAdditionalInfo, IViewManager viewManager)
        {
            var (order, work) = Run(() =>
            {
                var o = CheckClosable(orderId);
                var failure = Take(ref paymentFailure);
                if (failure != null)
                {
                    Log.Warn($"Till: payment of order {o.Number} failed: {failure.Message}");
                    throw failure;
                }
                var toProcess = o.Payments.Where(p => p.Status == PaymentItemStatus.New && !p.IsProcessedExternally)
                    .Select(p => (Payment: p, Processor: ProcessorFor(p.Type))).Where(x => x.Processor != null).ToList();
                return (o, toProcess);
            });

            // Plug-in code runs with the lock released: it calls back into the till.
            var context = new PaymentDataContext();
            foreach (var (payment, processor) in work)
            {
                if (processor.CanPaySilently(payment.Sum, order.Id, payment.Type.Id, context))
                    processor.PaySilently(payment.Sum, order, payment, payment.Id, payment.PointOfSale, cashier, printer, context);
                else
                    processor.Pay(payment.Sum, order, payment, payment.Id, payment.PointOfSale, cashier, this, printer, viewManager, context);
                Log.Info($"Till: payment {payment.Type.Name} {payment.Sum} of order {order.Number} processed by {processor.PaymentSystemName}");
            }

            Run(() =>
            {
                var o = CheckClosable(orderId);
                if (chequeAdditionalInfo != null)
                    o.ChequeAdditionalInfo = chequeAdditionalInfo;
                var fiscalized = o.IsFiscalizedBeforePayment;
                if (!fiscalized && (o.Payments.Count == 0 || o.Payments.Any(p => p.Type.PrintCheque)))
                {
                    o.FiscalChequeNumbers = o.FiscalChequeNumbers.With(PrintFiscalCheque(o, PointOfSaleOf(o), false));
                    fiscalized = true;
                }
                foreach (PaymentItem p in o.Payments)
                {
                    p.Status = PaymentItemStatus.Confirmed;
                    p.IsFiscalizedLocally |= fiscalized;
                }
                o.Status = OrderStatus.Closed;
                o.CloseTime = DateTime.Now;
                o.Cashier = cashier ?? o.Cashier;
                Touch(o);
                Log.Info($"Till: order {o.Number} closed, sum {o.ResultSum}, cashier {cashier?.Name}");
            });
        }

        private Order CheckClosable(Guid orderId)
        {
            CheckCafeSessionOpen();
            var o = EditableOpen(FindOrder(orderId));
            var paid = o.Payments.Sum(p => p.Sum);
            if (paid < o.ResultSum)
                throw new ConstraintViolationException($"Order {o.Number} is not fully paid: {paid} of {o.ResultSum}");
            return o;
        }

        public void SetChequeAdditionalInfo(ChequeAdditionalInfo chequeAdditionalInfo, IOrder order, ICredentials credentials) => Run(() =>
        {
            var o = EditableOpen(order);
            o.ChequeAdditionalInfo = chequeAdditionalInfo;
            Touch(o);
        });

        /// <summary>Each product belongs to a point of sale: items on several points of sale need a split.</summary>
        public CheckSplitOrderResult NeedToSplitOrderBeforePayment(IOrder order) => Read(() =>
        {
            var o = FindOrder(IdOf(order, nameof(order)));
            if (o.SplitChildren != null)
                return new CheckSplitOrderResult(CheckSplitRequiredResult.AlreadySplitted, o.SplitChildren[0].SplitPointOfSale);
            var list = PointsOfSaleOf(o);
            return list.Count > 1
                ? new CheckSplitOrderResult(CheckSplitRequiredResult.NeedToSplit, list[0])
                : new CheckSplitOrderResult(CheckSplitRequiredResult.NotRequired, list.FirstOrDefault() ?? defaultPointOfSale);
        });

        /// <summary>
        /// One child order per point of sale with its items (same tables and guests); payments go to the child of their
        /// point of sale. The parent becomes Deleted. An order already split gives its children again.
        /// </summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials) => Run<IReadOnlyList<IOrder>>(() =>
        {
            var parent = Editable(order);
            if (parent.SplitChildren != null)
                return parent.SplitChildren;
            if (!parent.IsOpen)
                throw new ConstraintViolationException($"Order {parent.Number} is {parent.Status}");
            var pointsOfSaleList = PointsOfSaleOf(parent);
            if (pointsOfSaleList.Count <= 1)
                return new IOrder[] { parent };

            var children = pointsOfSaleList.Select(pos =>
            {
                var child = NewOrder(Guid.Empty, parent.Tables, new string[0], parent.Waiter);
                child.Guests = parent.Guests;
                child.Comment = parent.Comment;
                child.CustomerIds = parent.CustomerIds;
                child.ChequeAdditionalInfo = parent.ChequeAdditionalInfo;
                child.ReserveId = parent.ReserveId;
                child.IsBanquetOrder = parent.IsBanquetOrder;
                child.SplitPointOfSale = pos;
                return child;
            }).ToArray();
            Order ChildOf(IPointOfSale pos) => children.FirstOrDefault(c => c.SplitPointOfSale == pos) ?? children[0];
            foreach (var item in parent.Items)
            {
                var child = ChildOf(PointOfSaleOf(item));
                child.Items = child.Items.With(item);
            }
            foreach (PaymentItem payment in parent.Payments)
            {
                var child = ChildOf(payment.PointOfSale);
                payment.PointOfSale = child.SplitPointOfSale;
                child.Payments = child.Payments.With<IPaymentItem>(payment);
                child.WasPrepaid |= payment.IsPrepay && payment.Status == PaymentItemStatus.Confirmed;
            }
            parent.Items = new IOrderRootItem[0];
            parent.Payments = new IPaymentItem[0];
            parent.Status = OrderStatus.Deleted;
            parent.SplitChildren = children;
            Touch(parent, EntityEventType.Removed);
            Log.Info($"Till: order {parent.Number} split between cash registers into {string.Join(", ", children.Select(c => $"{c.Number} ({c.SplitPointOfSale.Name})"))}");
            return children;
        });

        /// <summary>Fiscalizes the order before payment: a cheque number is added, payments are fiscalized, status Bill.</summary>
        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo) => Run(() =>
        {
            CheckCafeSessionOpen();
            var o = EditableOpen(order);
            if (o.IsFiscalizedBeforePayment)
                throw new ConstraintViolationException($"Order {o.Number} is already fiscalized");
            var number = PrintFiscalCheque(o, PointOfSaleOf(o), false);
            if (chequeAdditionalInfo != null)
                o.ChequeAdditionalInfo = chequeAdditionalInfo;
            o.FiscalChequeNumbers = o.FiscalChequeNumbers.With(number);
            o.IsFiscalizedBeforePayment = true;
            foreach (PaymentItem p in o.Payments)
                p.IsFiscalizedLocally = true;
            o.Status = OrderStatus.Bill;
            Touch(o);
        });

        // ---- reserves, banquets, edit sessions

        public IReserve GetReserveById(Guid reserveId) => Read(() => FindReserve(reserveId));

        public IReserve TryGetReserveById(Guid reserveId) => Read(() => reserves.TryGetValue(reserveId, out var r) ? r : null);

        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials) => Run(() =>
        {
            var r = EditableReserve(reserve);
            r.Status = ReserveStatus.Closed;
            r.CancelReason = reason;
            Log.Info($"Till: reserve {r.Id} cancelled ({reason})");
        });

        public void RemoveReserve(IReserve reserve, string comment, ICredentials credentials) => Run(() =>
        {
            var r = EditableReserve(reserve);
            reserves.Remove(r.Id);
            r.RemoveComment = comment;
            Log.Info($"Till: reserve {r.Id} removed");
        });

        public void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials) => Run(() =>
        {
            var r = EditableReserve(reserve);
            var o = Editable(order);
            r.Order = o;
            o.ReserveId = r.Id;
            o.IsBanquetOrder = true;
            Touch(o);
        });

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>Makes reserves of the session's banquets and orders of its orders; the result maps stubs to them.</summary>
        public IEntitiesSubmitResult SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = editSession as EditSession ?? throw new ArgumentException("Not an edit session of this till", nameof(editSession));
            return Run(() =>
            {
                if (session.Submitted)
                    throw new InvalidOperationException("The edit session has already been submitted");
                // Everything is looked up first, so a bad reference leaves the till unchanged.
                foreach (var r in session.Reserves)
                {
                    if (reserves.ContainsKey(r.Id))
                        throw new ConstraintViolationException($"Reserve {r.Id} already exists");
                    r.Tables.ForEach(t => FindTable(IdOf(t, "table")));
                    if (r.Client != null)
                        Find(clients, r.Client.Id, "Client");
                }
                foreach (var s in session.Orders)
                {
                    s.Tables.ForEach(t => FindTable(IdOf(t, "table")));
                    s.Items.ForEach(i => FindProduct(i.Product.Id));
                }

                var result = new SubmitResult();
                foreach (var r in session.Reserves)
                {
                    var reserve = new Reserve(r.Id)
                    {
                        Status = ReserveStatus.New,
                        EstimatedStartTime = r.EstimatedStartTime,
                        Duration = r.Duration,
                        GuestsCount = r.GuestsCount,
                        Comment = r.Comment,
                        Tables = r.Tables.Select(t => (ITable)FindTable(t.Id)).ToArray(),
                        Client = r.Client == null ? null : Find(clients, r.Client.Id, "Client"),
                    };
                    reserves.Add(reserve.Id, reserve);
                    result.Created[r] = reserve;
                    Log.Info($"Till: banquet reserve {reserve.Id} created for {reserve.EstimatedStartTime:g} on {string.Join(", ", reserve.Tables.Select(t => t.Name))}");
                }
                foreach (var s in session.Orders)
                {
                    var order = NewOrder(Guid.Empty, s.Tables.Select(t => FindTable(t.Id)), s.Guests.Select(g => g.Name), credentials?.User);
                    for (var i = 0; i < s.Guests.Count; i++)
                        result.Created[s.Guests[i]] = order.Guests[i];
                    foreach (var (amount, product, guest) in s.Items)
                    {
                        var guestId = guest == null ? order.Guests[0].Id : order.Guests[s.Guests.IndexOf(guest)].Id;
                        order.Items = order.Items.With(NewItem(FindProduct(product.Id), amount, guestId, null));
                    }
                    result.Created[s] = order;
                }
                session.Submitted = true;
                return result;
            });
        }

        // ---- restaurant, nomenclature

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Read(() => sections.ToArray<IRestaurantSection>());

        public ITable GetTableById(Guid tableId) => Read(() => FindTable(tableId));

        public IProduct GetProductById(Guid productId) => Read(() => FindProduct(productId));

        public ICommonSettings GetCommonSettings() => commonSettings;

        /// <summary>A zip holding the till's log as front.log.</summary>
        public byte[] GetErrorLogs()
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("front.log").Open(), new UTF8Encoding(false)))
                {
                    foreach (var line in Log.Lines)
                        writer.WriteLine(line);
                }
                return stream.ToArray();
            }
        }

        // ---- clients

        private static string Digits(string phone) => new string((phone ?? "").Where(char.IsDigit).ToArray());

        /// <summary>Compares digits only, so "+7 900 123-45-67" finds "79001234567".</summary>
        public IClient TryGetClientByPhone(string phone, ICredentials credentials)
        {
            var digits = Digits(phone);
            return digits.Length == 0 ? null : Read(() => clients.FirstOrDefault(c => c.Phones.Any(p => Digits(p) == digits)));
        }

        public IClient GetClientById(Guid clientId) => Read(() => Find(clients, clientId, "Client"));

        public IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string comment, DateTime? birthday, ICredentials currentEmployee) => Run(() =>
        {
            if (clients.Any(c => c.Id == id))
                throw new ConstraintViolationException($"Client {id} already exists");
            var client = new Client(id)
            {
                Name = name,
                Comment = comment,
                Birthday = birthday,
                Phones = (phones ?? Enumerable.Empty<PhoneDto>()).OrderByDescending(p => p.IsMain)
                    .Select(p => p.PhoneValue).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray(),
            };
            clients.Add(client);
            Log.Info($"Till: client {client.Name} ({client.Id}) created, phones {string.Join(", ", client.Phones)}");
            return (IClient)client;
        });

        public void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials) => Run(() =>
        {
            var c = Find(clients, IdOf(client, nameof(client)), "Client");
            c.Emails = (emails ?? Enumerable.Empty<EmailDto>()).Select(e => (IClientEmail)new ClientEmail(e.EmailValue, e.IsMain)).ToArray();
        });

        // ---- security

        /// <summary>The user with that pin; an unknown pin still gives credentials, with no user (pins are not checked).</summary>
        public ICredentials AuthenticateByPin(string pin) => Read(() => new Credentials(users.FirstOrDefault(u => pin != null && u.Pin == pin)));

        // ---- terminals

        public ITerminal GetHostTerminal() => host;

        public ITerminalsGroup GetHostTerminalsGroup() => hostGroup;

        public IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup terminalsGroup) =>
            Read(() => Find(groups, IdOf(terminalsGroup, nameof(terminalsGroup)), "Terminals group").Terminals.ToArray<ITerminal>());

        public IDisposable RegisterTerminalOperation(string operationName, Func<string, string> handler)
        {
            if (operationName == null) throw new ArgumentNullException(nameof(operationName));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (sync) terminalOperations[operationName] = handler;
            return new Disposable(() =>
            {
                lock (sync)
                {
                    if (terminalOperations.TryGetValue(operationName, out var current) && current == handler)
                        terminalOperations.Remove(operationName);
                }
            });
        }

        /// <summary>
        /// Every till of the group runs the same plug-in in this one process, so the handler registered here answers
        /// for any online terminal of the group.
        /// </summary>
        public string CallTerminalOperation(ITerminal terminal, string operationName, string argument)
        {
            Terminal target;
            Func<string, string> handler;
            lock (sync)
            {
                target = hostGroup.Terminals.FirstOrDefault(t => t.Id == terminal?.Id)
                    ?? throw new ExternalOperationCallingException($"Terminal {terminal?.Id} is not in the group {hostGroup.Name}");
                if (!target.Online)
                    throw new ExternalOperationCallingException($"Terminal {target.Name} is not available");
                if (operationName == null || !terminalOperations.TryGetValue(operationName, out handler))
                    throw new ExternalOperationCallingException($"Terminal {target.Name} has no operation {operationName}");
            }
            try
            {
                return handler(argument);
            }
            catch (Exception ex)
            {
                throw new ExternalOperationCallingException($"Operation {operationName} failed on terminal {target.Name}: {ex.Message}", ex);
            }
        }

        // ---- other plug-ins, processors

        public TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string moduleName, string operationName, TInput input, ICredentials credentials = null)
        {
            if (loyalty == null || moduleId != loyalty.ModuleId || moduleName != "LoyaltyExchange")
                throw new ExternalOperationCallingException($"Module {moduleId} ({moduleName}) is not available");
            if (!(input is string json) || typeof(TOutput) != typeof(string))
                throw new ExternalOperationCallingException($"Module {moduleName} exchanges JSON strings");
            try
            {
                return (TOutput)(object)CallLoyalty(operationName, json, credentials);
            }
            catch (Exception ex) when (!(ex is ExternalOperationCallingException))
            {
                throw new ExternalOperationCallingException($"Module {moduleName}, operation {operationName} failed: {ex.Message}", ex);
            }
        }

        /// <summary>A small loyalty module: finds clients with a bonus balance by phone or card and binds them to orders.</summary>
        private string CallLoyalty(string operationName, string json, ICredentials credentials)
        {
            switch (operationName)
            {
                case "LoyaltySettings":
                    return JsonConvert.SerializeObject(new { phone = true, card = true, loyalty_name = loyalty.Name });
                case "Checkin":
                    var request = JObject.Parse(json);
                    var type = (string)request["type"];
                    var number = (string)request["number"];
                    var orderId = (Guid?)request["orderId"];
                    var client = Read(() => clients.Where(c => c.LoyaltyBalance != null).FirstOrDefault(c =>
                        type == "phone" ? Digits(number).Length > 0 && c.Phones.Any(p => Digits(p) == Digits(number))
                        : type == "card" && !string.IsNullOrEmpty(number) && c.Card == number.Trim()));
                    if (client == null)
                        return JsonConvert.SerializeObject(new { error = true, error_message = "Client not found" });
                    var maxToApply = client.LoyaltyBalance.Value;
                    if (orderId != null && orderId != Guid.Empty)
                    {
                        var order = TryGetOrderById(orderId.Value);
                        if (order == null)
                            return JsonConvert.SerializeObject(new { error = true, error_message = "Order not found" });
                        AddClientToOrder(order, client, credentials ?? AuthenticateByPin(null));
                        maxToApply = Math.Min(maxToApply, order.ResultSum);
                    }
                    Log.Info($"Till: loyalty module {loyalty.Name}: client {client.Name} checked in by {type}");
                    return JsonConvert.SerializeObject(new
                    {
                        client = new { name = client.Name, phone = client.Phones.FirstOrDefault() },
                        balance = new { bonus = client.LoyaltyBalance.Value, max_to_apply = maxToApply, sms_confirmation = false },
                    });
                default:
                    throw new ExternalOperationCallingException($"Module {loyalty.Name} has no operation {operationName}");
            }
        }

        public IDisposable RegisterPaymentProcessor(IPaymentProcessor paymentProcessor)
        {
            if (paymentProcessor == null) throw new ArgumentNullException(nameof(paymentProcessor));
            lock (sync)
            {
                if (paymentProcessors.Any(p => p.PaymentSystemKey == paymentProcessor.PaymentSystemKey))
                    throw new InvalidOperationException($"A payment processor with key {paymentProcessor.PaymentSystemKey} is already registered");
                paymentProcessors.Add(paymentProcessor);
            }
            Log.Info($"Till: payment processor {paymentProcessor.PaymentSystemKey} registered");
            return new Disposable(() => { lock (sync) paymentProcessors.Remove(paymentProcessor); });
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            if (chequeTaskProcessor == null) throw new ArgumentNullException(nameof(chequeTaskProcessor));
            lock (sync) chequeTaskProcessors.Add(chequeTaskProcessor);
            Log.Info($"Till: cheque task processor {chequeTaskProcessor.GetType().Name} registered");
            return new Disposable(() => { lock (sync) chequeTaskProcessors.Remove(chequeTaskProcessor); });
        }

        // ---- messages on the till screen

        public void AddErrorMessage(string message, string source) => AddMessage(TillMessageKind.Error, message, source, null);

        public void AddWarningMessage(string message, string source, TimeSpan? duration = null) => AddMessage(TillMessageKind.Warning, message, source, duration);

        public void AddNotificationMessage(string message, string source) => AddMessage(TillMessageKind.Notification, message, source, null);

        private void AddMessage(TillMessageKind kind, string message, string source, TimeSpan? duration)
        {
            try
            {
                lock (sync)
                    messages.Add(new TillMessage { Kind = kind, Text = message, Source = source, Duration = duration, Time = DateTime.Now });
                var line = $"Till: {kind.ToString().ToLowerInvariant()} message on screen from {source}: {message}";
                if (kind == TillMessageKind.Error)
                    Log.Error(line);
                else if (kind == TillMessageKind.Warning)
                    Log.Warn(line);
                else
                    Log.Info(line);
            }
            catch
            {
                // Showing a message never fails the caller.
            }
        }
    }
}
