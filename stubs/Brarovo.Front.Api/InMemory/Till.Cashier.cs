// Stand-in for the till program's API: the in-memory till's cashier actions and test hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.InMemory
{
    public enum TillStream { ScreenChanged, OrderChanged, CafeSessionChanged, RestaurantSectionChanged, PaymentTypeChanged }

    public sealed partial class Till
    {
        private const string Source = "Till";

        // ---- what the till shows and holds

        public IReadOnlyList<TillMessage> Messages => Read(() => messages.ToArray());
        public IReadOnlyList<TillCheque> Cheques => Read(() => cheques.ToArray());
        public IReadOnlyList<IPaymentProcessor> PaymentProcessors => Read(() => paymentProcessors.ToArray());
        public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors => Read(() => chequeTaskProcessors.ToArray());
        public IReadOnlyList<string> TerminalOperations => Read(() => terminalOperations.Keys.ToArray());
        public ICafeSession CafeSession => Read(() => cafeSession);
        public IScreen CurrentScreen => Read(() => screen);
        /// <summary>The cashier logged in on this till (the first user of the data at start).</summary>
        public IUser CurrentUser => Read(() => currentUser);

        public IUser LogIn(string pin) => Run(() =>
        {
            currentUser = users.FirstOrDefault(u => pin != null && u.Pin == pin) ?? throw new EntityNotFoundException("No user has this pin");
            Log.Info($"Till: {currentUser.Name} logged in");
            return currentUser;
        });

        // ---- the cashier's orders

        public IOrder CreateOrder(TillData.OrderData order) => Run(() => CreateOrderLocked(order ?? throw new ArgumentNullException(nameof(order))));

        /// <summary>An order on the table with one guest and one of each product.</summary>
        public IOrder CreateOrder(Guid tableId, params Guid[] productIds) => CreateOrder(new TillData.OrderData
        {
            TableIds = { tableId },
            Items = productIds.Select(p => new TillData.OrderItemData { ProductId = p }).ToList(),
        });

        /// <summary>Adds a line for the order's first guest; modifiers are one of each given product per unit.</summary>
        public IOrderRootItem AddOrderItem(Guid orderId, Guid productId, decimal amount = 1, params Guid[] modifierProductIds) => Run(() =>
        {
            var o = EditableOpen(FindOrder(orderId));
            var item = NewItem(FindProduct(productId), amount, o.Guests[0].Id, modifierProductIds.Select(m => new ModifierItem(FindProduct(m), 1)).ToList());
            o.Items = o.Items.With<IOrderRootItem>(item);
            Touch(o);
            return (IOrderRootItem)item;
        });

        /// <summary>Marks the line deleted: it stays in Items with Deleted = true and leaves the sums.</summary>
        public void DeleteOrderItem(Guid orderId, Guid itemId) => Run(() =>
        {
            var o = EditableOpen(FindOrder(orderId));
            var item = (RootItem)o.Items.FirstOrDefault(i => i.Id == itemId) ?? throw new EntityNotFoundException($"Item {itemId} not found in order {o.Number}");
            item.Deleted = true;
            Touch(o);
        });

        public void DeleteOrder(Guid orderId) => Run(() =>
        {
            var o = EditableOpen(FindOrder(orderId));
            o.Status = OrderStatus.Deleted;
            Touch(o, EntityEventType.Removed);
            Log.Info($"Till: order {o.Number} deleted");
        });

        /// <summary>The cashier adds a payment on the pay screen.</summary>
        public IPaymentItem AddPayment(Guid orderId, Guid paymentTypeId, decimal sum, IPaymentItemAdditionalData additionalData = null) =>
            Run(() => AddPayment(EditableOpen(FindOrder(orderId)), Find(paymentTypes, paymentTypeId, "Payment type"), sum, additionalData, false));

        /// <summary>
        /// The cashier closes the order on the pay screen: the screen becomes the order's pay screen, payments go through
        /// their processors with the view manager, the fiscal cheque is printed and the order closed. False when it was
        /// cancelled or failed (reported on the screen); the order then stays open.
        /// </summary>
        public bool CloseOrderOnPayScreen(Guid orderId)
        {
            var order = GetOrderById(orderId);
            ShowScreen(new OrderPayScreen(order));
            try
            {
                CloseOrder(orderId, CurrentUser, null, ViewManager);
            }
            catch (Exception ex)
            {
                Report($"Order {order.Number} was not closed", ex);
                return false;
            }
            ShowMainScreen();
            return true;
        }

        /// <summary>
        /// The till's refund of an order: the confirmed payments of each type that has a registered processor are
        /// returned through it in one call for their total (ReturnPayment with the view manager, or
        /// ReturnPaymentSilently). False when cancelled or failed.
        /// </summary>
        public bool ReturnOrderPayments(Guid orderId, bool silently = false)
        {
            var cashier = CurrentUser;
            var context = new PaymentDataContext();
            try
            {
                var (order, work) = Read(() =>
                {
                    var o = FindOrder(orderId);
                    CheckNotLocked(o.Id, $"Order {o.Number}");
                    return (o, o.Payments.Where(p => p.Status == PaymentItemStatus.Confirmed)
                        .GroupBy(p => p.Type.Id).Select(g => (Payments: g.ToList(), Processor: ProcessorFor(g.First().Type)))
                        .Where(x => x.Processor != null).ToList());
                });
                foreach (var (payments, processor) in work)
                {
                    var payment = payments[0];
                    var sum = payments.Sum(p => p.Sum);
                    if (silently)
                        processor.ReturnPaymentSilently(sum, order.Id, payment.Type.Id, payment.Id, payment.PointOfSale, cashier, printer, context);
                    else
                        processor.ReturnPayment(sum, order.Id, payment.Type.Id, payment.Id, payment.PointOfSale, cashier, printer, ViewManager, context);
                    Log.Info($"Till: payments {payment.Type.Name} {sum} of order {order.Number} returned by {processor.PaymentSystemName}");
                }
            }
            catch (Exception ex)
            {
                Report($"Payments of order {NumberOf(orderId)} were not returned", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prints a refund cheque of the order: every cheque task processor gets the BillTask first, and an
        /// OperationCanceledException (or any other error) stops the cheque. False when stopped.
        /// </summary>
        public bool PrintRefundCheque(Guid orderId)
        {
            try
            {
                var (order, task, device, processors) = Read(() =>
                {
                    var o = FindOrder(orderId);
                    var bill = new BillTask
                    {
                        IsRefund = true,
                        OrderId = o.Id,
                        CashierId = currentUser?.Id ?? Guid.Empty,
                        CashierName = currentUser?.Name,
                        CardPayments = o.Payments.Where(p => p.Type.Kind == PaymentTypeKind.Card || p.Type.Kind == PaymentTypeKind.External)
                            .Select(p => new ChequeCardPayment { Name = p.Type.Name, Sum = p.Sum }).ToList(),
                    };
                    return (o, bill, PointOfSaleOf(o).CashRegister, chequeTaskProcessors.ToArray());
                });
                foreach (var processor in processors)
                    processor.BeforeDoChequeAction(task, device, new CashRegisterChequeExtensions(), ViewManager);
                Run(() => PrintFiscalCheque(order, PointOfSaleOf(order), true));
            }
            catch (Exception ex)
            {
                Report($"Refund cheque of order {NumberOf(orderId)} was not printed", ex);
                return false;
            }
            return true;
        }

        private string NumberOf(Guid orderId) => TryGetOrderById(orderId)?.Number.ToString() ?? orderId.ToString();

        private void Report(string what, Exception ex)
        {
            if (ex is PaymentActionCancelledException cancelled)
            {
                AddWarningMessage($"{what}: {ex.Message}", Source);
                if (cancelled.ShowMessage)
                    ViewManager.ShowOkPopup(what, ex.Message);
            }
            else if (ex is OperationCanceledException)
            {
                AddWarningMessage($"{what}: {ex.Message}", Source);
            }
            else
            {
                Log.Error($"Till: {what}", ex);
                AddErrorMessage($"{what}: {ex.Message}", Source);
            }
        }

        // ---- cafe (cash) session

        public ICafeSession OpenCafeSession() => Run(() =>
        {
            if (cafeSession != null && cafeSession.CloseTime == null)
                return cafeSession;
            var session = new CafeSession(Guid.Empty) { Number = (cafeSession?.Number ?? 0) + 1, OpenTime = DateTime.Now };
            cafeSession = session;
            queued.Add(() => cafeSessionChanged.OnNext(session));
            Log.Info($"Till: cafe session {session.Number} opened");
            return session;
        });

        public void CloseCafeSession() => Run(() =>
        {
            var session = cafeSession;
            if (session == null || session.CloseTime != null)
                return;
            session.CloseTime = DateTime.Now;
            queued.Add(() => cafeSessionChanged.OnNext(session));
            Log.Info($"Till: cafe session {session.Number} closed");
        });

        // ---- test hooks

        /// <summary>Another terminal edits the order or reserve: every change of it throws EntityAlreadyInUseException.</summary>
        public void Lock(Guid entityId)
        {
            lock (sync) locked.Add(entityId);
        }

        public void Unlock(Guid entityId)
        {
            lock (sync) locked.Remove(entityId);
        }

        /// <summary>The next fiscal prints (before payment, on close, refund) throw this exception.</summary>
        public void FailNextFiscalPrint(Exception error, int times = 1)
        {
            lock (sync) fiscalFailure = (error, times);
        }

        /// <summary>The next order payments (PayOrder, the cashier's close) throw this exception before any processing.</summary>
        public void FailNextOrderPayment(Exception error, int times = 1)
        {
            lock (sync) paymentFailure = (error, times);
        }

        public void SetTerminalOnline(Guid terminalId, bool online)
        {
            Read(() => Find(groups.SelectMany(g => g.Terminals), terminalId, "Terminal")).Online = online;
            Log.Info($"Till: terminal {terminalId} is {(online ? "online" : "offline")}");
        }

        public void ShowScreen(IScreen newScreen) => Run(() =>
        {
            screen = newScreen ?? throw new ArgumentNullException(nameof(newScreen));
            queued.Add(() => screenChanged.OnNext(newScreen));
        });

        public void ShowMainScreen() => ShowScreen(new Screen("Orders"));

        public void ShowOrderScreen(Guid orderId) => ShowScreen(new OrderScreen(GetOrderById(orderId)));

        public void ShowPayScreen(Guid orderId) => ShowScreen(new OrderPayScreen(GetOrderById(orderId)));

        /// <summary>The stream fails: its current subscribers get OnError and are dropped; new subscriptions work.</summary>
        public void FailNotifications(TillStream stream, Exception error)
        {
            switch (stream)
            {
                case TillStream.ScreenChanged: screenChanged.Fail(error); break;
                case TillStream.OrderChanged: orderChanged.Fail(error); break;
                case TillStream.CafeSessionChanged: cafeSessionChanged.Fail(error); break;
                case TillStream.RestaurantSectionChanged: restaurantSectionChanged.Fail(error); break;
                case TillStream.PaymentTypeChanged: paymentTypeChanged.Fail(error); break;
            }
        }

        public IPaymentType AddPaymentType(TillData.PaymentTypeData data) => Run(() =>
        {
            if (paymentTypes.Any(t => t.Id == data.Id))
                throw new ConstraintViolationException($"Payment type {data.Id} already exists");
            var type = NewPaymentType(data);
            paymentTypes.Add(type);
            queued.Add(() => paymentTypeChanged.OnNext(type));
            return (IPaymentType)type;
        });

        public IRestaurantSection ChangeSection(Guid sectionId, string name = null, bool? fiscalChequeBeforePayment = null) => Run(() =>
        {
            var section = Find(sections, sectionId, "Section");
            section.Name = name ?? section.Name;
            section.FiscalChequeBeforePaymentEnabled = fiscalChequeBeforePayment ?? section.FiscalChequeBeforePaymentEnabled;
            queued.Add(() => restaurantSectionChanged.OnNext(section));
            return (IRestaurantSection)section;
        });
    }
}
