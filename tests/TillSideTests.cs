/*
 * Drives the in-memory Till through cashier actions and checks what the plug-in sends to
 * ServiceStandIn or writes back into orders. TillSideTests share one PluginRun whose service
 * answers success. RefusedRefundTests start the service with --fail options for the refund
 * methods. PendingLinkTests write a pending link to disk before the plug-in starts, and
 * NonMainTillTests build their own till and plug-in. Scene builds the orders. The plug-in's
 * effects can arrive after a till call returns, so the tests wait with WaitReceived or
 * Scene.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>What the till calls or notifies, with the service stand-in answering success.</summary>
    public class TillSideTests : IClassFixture<PluginRun>
    {
        private readonly Till till;
        private readonly ServiceStandIn service;

        public TillSideTests(PluginRun run)
        {
            till = run.Till;
            service = run.Service;
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void TillReturn_OfAnElsaviaPayment_IsRefundedByTheService(bool banquet, bool silently)
        {
            // The banquet case refunds a prepayment made on a reserve; the other case refunds an
            // ELSAVIA payment on a closed order.
            var (order, paymentId) = banquet ? Scene.PrepaidBanquet(till) : Scene.ClosedElsaviaOrder(till);

            Assert.True(till.ReturnOrderPayments(order.Id, silently));

            // Each case must go to its own refund method, and the request's order_id must be this
            // order.
            var sent = Scene.Refund(service, banquet ? "start_refund_booking" : "start_refund_order", order);
            Assert.Equal(paymentId, (string)sent["data"]["elsavia_data"]["id"]);
            // A plain order has no reserve, so booking_id must be missing or null; a missing token
            // also reads as null.
            Assert.Equal(order.ReserveId, (Guid?)sent["data"]["booking_id"]);
        }

        [Fact]
        public void TillReturn_OfAnOrderPaidByTwoGuests_RefundsEachPaymentOnce()
        {
            var order = till.CreateOrder(Scene.Hall, Scene.Borsch, Scene.Steak);
            // Two ELSAVIA payments with different ids. Each id must be refunded exactly once.
            till.AddPayment(order.Id, Scene.Elsavia, 1000, Scene.ElsaviaData("guest-1-" + order.Id));
            till.AddPayment(order.Id, Scene.Elsavia, 840, Scene.ElsaviaData("guest-2-" + order.Id));
            till.PayOrder(order, null, null);

            Assert.True(till.ReturnOrderPayments(order.Id));

            // Filtering by order id keeps refunds of other tests' orders in the shared run out of
            // the count.
            var refunds = service.Lines.Where(l => l.StartsWith("<< ")).Select(l => JObject.Parse(l.Substring(3)))
                .Where(m => (string)m["method"] == "start_refund_order" && (Guid?)m["data"]["order_id"] == order.Id)
                .Select(m => (string)m["data"]["elsavia_data"]["id"]);
            // Sorted because the test does not fix which refund goes out first.
            Assert.Equal(new[] { "guest-1-" + order.Id, "guest-2-" + order.Id }, refunds.OrderBy(x => x));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RefundCheque_OfAnElsaviaOrder_IsRefundedByTheServiceFirst(bool banquet)
        {
            var (order, paymentId) = banquet ? Scene.PrepaidBanquet(till) : Scene.ClosedElsaviaOrder(till);

            Assert.True(till.PrintRefundCheque(order.Id));

            var sent = Scene.Refund(service, banquet ? "start_refund_booking" : "start_refund_order", order);
            Assert.Equal(paymentId, (string)sent["data"]["elsavia_data"]["id"]);
            // The refund cheque must still be printed after the service refund.
            Assert.Contains(till.Cheques, c => c.OrderId == order.Id && c.IsRefund);
        }

        [Theory]
        [InlineData(true, false, false, false, 1)]
        [InlineData(true, false, true, true, 1)]
        [InlineData(true, true, true, false, 0)]
        [InlineData(false, true, false, true, 0)]
        public void ManualClose_AsksTheCashierOnlyForAFiscalizedOrder_UnlessForbidden(bool fiscalized, bool forbidden, bool answer, bool closed, int popups)
        {
            var order = till.CreateOrder(Scene.Veranda, Scene.Borsch);
            till.AddPayment(order.Id, Scene.Elsavia, 390, Scene.ElsaviaData("manual-" + order.Id));
            if (fiscalized)
                till.PrintFiscalChequeBeforePaymentOrder(order, true, null, null);
            // Popups of earlier tests are counted first, so only the ones from this close are
            // compared.
            var shown = till.ViewManager.Popups.Count;
            Settings.Default.disable_manual_proceed_payment = forbidden;
            // The handler gives the same answer to every popup this test raises.
            till.ViewManager.Handler = popup => answer;
            try
            {
                Assert.Equal(closed, till.CloseOrderOnPayScreen(order.Id));
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave the setting or the
                // handler in place for other tests.
                Settings.Default.disable_manual_proceed_payment = false;
                till.ViewManager.Handler = null;
                till.ShowMainScreen();
            }

            Assert.Equal(closed, order.Status == OrderStatus.Closed);
            // Only popups titled "Внимание!" count.
            Assert.Equal(popups, till.ViewManager.Popups.Skip(shown).Count(p => p.Title == "Внимание!"));
        }

        [Fact]
        public void ClosedOrder_IsReportedOnce_AndTheReplyEndsTheWait()
        {
            var first = Scene.CloseWithCash(till);
            // Changing the closed first order afterwards must not send a second order_closed for
            // it.
            till.AddOrderExternalData("note", new ExternalDataItem("later change", false), first, null);
            var second = Scene.CloseWithCash(till);

            foreach (var order in new[] { first, second })
                service.WaitReceived(m => (string)m["method"] == "order_closed" && (string)m["data"]["order"]["order_uid"] == order.Id.ToString());
            // The raw prefix check relies on method being the first property the plug-in writes.
            Assert.Single(service.Lines, l => l.StartsWith("<< {\"method\":\"order_closed\"") && l.Contains(first.Id.ToString()));
            // The log line shows the service's reply was processed for the first order.
            Scene.WaitUntil(() => till.Log.Lines.Any(l => l.Contains($"Closed order for order: {first.Id} Успешно")));
        }

        [Fact]
        public void CashSession_ClosedAndOpened_IsReportedToTheService()
        {
            // Closing the session and opening a new one must report both, the new one with number
            // + 1 and no close time.
            var number = till.CafeSession.Number;
            till.CloseCafeSession();
            till.OpenCafeSession();

            var closed = service.WaitReceived(m => (string)m["method"] == "cashdesk_session" && (int)m["data"]["number"] == number);
            var opened = service.WaitReceived(m => (string)m["method"] == "cashdesk_session" && (int)m["data"]["number"] == number + 1);
            Assert.NotNull((DateTime?)closed["data"]["close_time"]);
            Assert.Null((DateTime?)opened["data"]["close_time"]);
            Scene.WaitUntil(() => till.Log.Lines.Any(l => l.Contains($"Оповестили об изменении кассовой смены {till.CafeSession.Id} Успешно")));
        }

        [Fact]
        public void FiscalizedOpenOrder_GetsThisTillStamped_OnlyIfNoTillIsYet()
        {
            const string key = "fiskalizationTerminal";
            var earlier = till.CreateOrder(Scene.Veranda, Scene.Borsch);
            // The earlier order already carries another till's id, so only the order without the
            // key gets this till.
            till.AddOrderExternalData(key, new ExternalDataItem(Scene.OtherTill, true), earlier, null);
            var order = till.CreateOrder(Scene.Veranda, Scene.Borsch);

            till.PrintFiscalChequeBeforePaymentOrder(earlier, true, null, null);
            till.PrintFiscalChequeBeforePaymentOrder(order, true, null, null);

            // The stamp is written after the cheque call returns, so the test waits for it.
            Scene.WaitUntil(() => till.TryGetOrderExternalDataByKey(order, key) != null);
            Assert.Equal(till.GetHostTerminal().Id.ToString(), till.TryGetOrderExternalDataByKey(order, key));
            Assert.Equal(Scene.OtherTill, till.TryGetOrderExternalDataByKey(earlier, key));
        }

        [Fact]
        public void NewOrder_LosesItsPayOrderData()
        {
            // The queue retries a locked order after a second: time enough to mark the order behind it.
            var busy = Guid.NewGuid();
            // The id is locked before the order exists, so the plug-in cannot finish its work on
            // that order until Unlock.
            till.Lock(busy);
            till.CreateOrder(new TillData.OrderData { Id = busy, TableIds = { Scene.Hall } });
            var order = till.CreateOrder(Scene.Hall, Scene.Borsch);
            // pay_order is put on the order queued behind the locked one; the plug-in must clear
            // it.
            till.AddOrderExternalData("pay_order", new ExternalDataItem("{}", false), order, null);
            till.Unlock(busy);

            Scene.WaitUntil(() => till.TryGetOrderExternalDataByKey(order, "pay_order") == null);
        }

        [Fact]
        public void SplitBetweenCashRegisters_IsFoundFromTheRootThroughTheChildLinks()
        {
            var order = till.CreateOrder(Scene.Hall, Scene.Borsch, Scene.Lemonade);
            // The body lists every item with quantity 1 and a sum of 680.
            var body = new Body { sum = 680, items = order.Items.Select(i => new CreateItem { id = i.Id, quantity = 1 }).ToList() };
            // Before any split there is no processed group to find.
            Assert.Null(ExternalDataHelper.FindProcessedSplitGroup(order.Id, order, body));

            var children = till.SplitOrderBetweenCashRegisters(order, null).Select(c => c.Id).ToList();
            // Each child gets link data that names the original order as its main order.
            ExternalDataHelper.SaveExternalDataToSplittedOrders(new ExternalData { MainOrderId = order.Id }, children);

            // The order is read again so the lookup sees its state after the split.
            var group = ExternalDataHelper.FindProcessedSplitGroup(order.Id, till.GetOrderById(order.Id), body);
            Assert.Equal(order.Id, group?.ParentOrderId);
            Assert.Equal(children.OrderBy(x => x), group.ChildOrderIds.OrderBy(x => x));
            Assert.All(children, c => Assert.Equal(order.Id, ExternalDataHelper.GetRootOrder(c)));
            Assert.All(children, c => Assert.Equal(order.Id, JsonConvert.DeserializeObject<ExternalData>(
                till.TryGetOrderExternalDataByKey(till.GetOrderById(c), "elsaviaSplitPaymentData")).MainOrderId));

            // An item the split never had makes the body differ, so no group is returned.
            body.items.Add(new CreateItem { id = Guid.NewGuid(), quantity = 1 });
            Assert.Null(ExternalDataHelper.FindProcessedSplitGroup(order.Id, till.GetOrderById(order.Id), body));
        }
    }

    /// <summary>The same till calls with a service that refuses every refund.</summary>
    public class RefusedRefundTests : IClassFixture<RefusedRefundTests.RefusingRun>
    {
        public sealed class RefusingRun : PluginRun
        {
            /// <summary>
            /// Each --fail pair is "method=message"; the message text is what the tests expect to
            /// see in popups.
            /// </summary>
            public RefusingRun() : base(new[] { "--fail", "start_refund_order=Возврат запрещён", "--fail", "start_refund_booking=Бронь уже возвращена" })
            {
            }
        }

        private readonly Till till;
        private readonly ServiceStandIn service;

        public RefusedRefundTests(RefusingRun run)
        {
            till = run.Till;
            service = run.Service;
        }

        [Fact]
        public void TillReturn_RefusedByTheService_IsCancelled()
        {
            var (order, _) = Scene.ClosedElsaviaOrder(till);

            // A refused refund makes the return report false; the refusal is shown both as a popup
            // and as a warning message.
            Assert.False(till.ReturnOrderPayments(order.Id));

            Scene.Refund(service, "start_refund_order", order);
            Assert.Contains(till.ViewManager.Popups, p => p.Message.Contains("Возврат запрещён"));
            Assert.Contains(till.Messages, m => m.Kind == TillMessageKind.Warning && m.Text.Contains("Возврат запрещён"));
        }

        [Theory]
        [InlineData(false, true, false, "Возврат запрещён")]
        [InlineData(true, true, true, "Бронь уже возвращена")]
        [InlineData(true, false, false, "Бронь уже возвращена")]
        public void RefundCheque_RefusedByTheService_GoesOnOnlyIfTheCashierReturnsABanquetByHand(bool banquet, bool answer, bool printed, string refusal)
        {
            var (order, _) = banquet ? Scene.PrepaidBanquet(till) : Scene.ClosedElsaviaOrder(till);
            // The handler gives the same answer to every popup, and it is cleared in finally.
            till.ViewManager.Handler = popup => answer;
            try
            {
                Assert.Equal(printed, till.PrintRefundCheque(order.Id));
            }
            finally
            {
                till.ViewManager.Handler = null;
            }

            Assert.Equal(printed, till.Cheques.Any(c => c.OrderId == order.Id && c.IsRefund));
            Assert.Contains(till.ViewManager.Popups, p => p.Message.Contains(refusal));
        }
    }

    /// <summary>A pending order link saved while the order was locked, on disk before the plug-in starts.</summary>
    public class PendingLinkTests : IClassFixture<PendingLinkTests.PendingLinkRun>
    {
        /// <summary>
        /// The same id as Example.Table2Order, an order found in restaurant.json.
        /// </summary>
        private static readonly Guid Order = new Guid("2f8c1d7e-5b43-4a96-8e0f-c71a3d92b645");
        /// <summary>
        /// A new parent id per test process, so a stale link from another run cannot match it.
        /// </summary>
        private static readonly Guid Parent = Guid.NewGuid();

        public sealed class PendingLinkRun : PluginRun
        {
            public PendingLinkRun() : base(SaveLink())
            {
            }

            private static string[] SaveLink()
            {
                // The plug-in's store keeps the folder of the till it first saw: a till is installed so there is one;
                // its order is locked so that restore loops of earlier runs leave the link for this run.
                var previous = Till.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json"));
                previous.Lock(Order);
                previous.Install();
                // Written to the store before the plug-in starts, so it must pick the link up from
                // disk once the order is unlocked.
                Store.Save(Order, new ExternalData { MainOrderId = Parent, SplitByCashRegisters = true }, DateTime.Now);
                // No extra arguments go to the service process.
                return new string[0];
            }
        }

        /// <summary>
        /// Reflection reads the private static Lazy field pendingStore so the test uses the same
        /// store instance as the plug-in; .Value creates the store if nothing has used it yet.
        /// </summary>
        private static PendingExternalDataStore Store => ((Lazy<PendingExternalDataStore>)typeof(ExternalDataHelper)
            .GetField("pendingStore", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value;

        private readonly Till till;

        public PendingLinkTests(PendingLinkRun run)
        {
            till = run.Till;
        }

        [Fact]
        public void PendingLink_IsWrittenIntoTheUnlockedOrder_AndLeavesTheFile()
        {
            var order = till.GetOrderById(Order);
            try
            {
                Scene.WaitUntil(() => till.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData") != null);

                var link = JsonConvert.DeserializeObject<ExternalData>(till.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData"));
                Assert.Equal(Parent, link.MainOrderId);
                Assert.True(link.SplitByCashRegisters);
                // After the link is written into the order, the store must no longer hold an entry
                // for it.
                Assert.DoesNotContain(Store.GetAll(), p => p.OrderId == Order);
            }
            finally
            {
                // Every run's till has this order: later runs must not meet the made-up parent.
                Store.Remove(Order);
                // The in-memory copy held in TallaRel.OrderExternalData is dropped as well.
                TallaRel.OrderExternalData.TryRemove(Order, out _);
            }
        }
    }

    /// <summary>The start class on a till that is not the main one of its group.</summary>
    public class NonMainTillTests
    {
        [Fact]
        public void StartClass_OnATillThatIsNotMain_RegistersWithoutConnecting_AndDisposeUnregisters()
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json")));
            // The host flag moves to the second terminal of the first group. A new group with its
            // own main till takes over the second section.
            data["terminalsGroups"][0]["terminals"][0]["host"] = false;
            data["terminalsGroups"][0]["terminals"][1]["host"] = true;
            var veranda = Guid.NewGuid();
            ((JArray)data["terminalsGroups"]).Add(JObject.FromObject(new { id = veranda, name = "Веранда", terminals = new[] { new { id = Guid.NewGuid(), name = "Касса веранды", main = true } } }));
            data["sections"][1]["terminalsGroupId"] = veranda;
            // The third payment type is taken out of the data and added only after the plug-in
            // starts.
            var elsavia = data["paymentTypes"][2];
            elsavia.Remove();
            var till = Till.FromJson(data.ToString());
            till.Install();
            // Settings are reset before ws_url points at this service, so a connection attempt
            // would show up as a "connected" line.
            Settings.Default.Reset();
            using (var service = new ServiceStandIn())
            {
                Settings.Default["ws_url"] = service.WebSocketUrl;
                var plugin = new TallaRel();

                // No socket is opened on this till.
                Assert.Null(TallaRel.socket);
                Assert.Null(TallaRel.PaymentType);
                till.AddPaymentType(elsavia.ToObject<TillData.PaymentTypeData>());
                // Adding the payment type while running must make it the plug-in's PaymentType.
                Assert.Equal(Scene.Elsavia, TallaRel.PaymentType?.Id);
                // Only the tables of the first section remain in this till's group.
                Assert.Equal(till.GetRestaurantSections()[0].Tables.Select(t => t.Id).OrderBy(x => x), TallaRel.tables.OrderBy(x => x));
                Assert.Single(till.PaymentProcessors);
                Assert.Single(till.ChequeTaskProcessors);
                Assert.Equal(Websocket.TerminalOperations.OrderBy(x => x), till.TerminalOperations.OrderBy(x => x));

                // Dispose must unregister every processor and terminal operation the start
                // registered.
                plugin.Dispose();
                Assert.Empty(till.PaymentProcessors);
                Assert.Empty(till.ChequeTaskProcessors);
                Assert.Empty(till.TerminalOperations);
                Assert.DoesNotContain(service.Lines, l => l.StartsWith("connected"));
            }
        }
    }

    /// <summary>Orders of example/restaurant.json as the cashier and the service leave them.</summary>
    internal static class Scene
    {
        /// <summary>
        /// Hall, Veranda and Borsch are the same ids as Example.Table1, Example.Table10 and
        /// Example.Borscht; OtherTill is Example.Till2 as a string.
        /// </summary>
        public static readonly Guid Hall = new Guid("eb839134-ff30-4810-b678-9f87ac35a0a0");
        public static readonly Guid Veranda = new Guid("7e3dcdcf-842f-4305-9f13-a570674dd0e8");
        public static readonly Guid Borsch = new Guid("588e6ee8-4a5f-48fb-8090-8de849a47b01");
        public static readonly Guid Steak = new Guid("cdf43df2-5f7c-4395-b24c-6a225a60815c");
        public static readonly Guid Lemonade = new Guid("87ca7e31-ef4a-49f8-beb1-1b609ddcfcc6");
        public static readonly Guid Cash = new Guid("3c631e0b-9da0-45ab-a713-ce22cb8b6298");
        public static readonly Guid Elsavia = new Guid("0b7f6a53-8d3e-4c61-9a2f-5e41c7d8b920");
        public const string OtherTill = "8ebebd34-aad6-4b44-af6b-03e7998d30aa";

        /// <summary>The payment data the plug-in stores with an ELSAVIA payment (SetPayments).</summary>
        public static Brarovo.Front.Api.Data.Payments.IPaymentItemAdditionalData ElsaviaData(string requestId) =>
            ELSAVIAPaymentProcessor.CreateAdditionalData(new ElsaviaData { id = requestId, inn = "7701234567", name = "Кухня" }, true);

        /// <summary>
        /// Pays 390 with ELSAVIA data under "pay-&lt;order id&gt;" and pays the order, which the
        /// tests treat as closed.
        /// </summary>
        public static (IOrder Order, string PaymentId) ClosedElsaviaOrder(Till till)
        {
            var order = till.CreateOrder(Hall, Borsch);
            var paymentId = "pay-" + order.Id;
            till.AddPayment(order.Id, Elsavia, 390, ElsaviaData(paymentId));
            till.PayOrder(order, null, null);
            return (order, paymentId);
        }

        /// <summary>
        /// A banquet two hours ahead on Hall is submitted, bound to a new order and prepaid 200
        /// through ELSAVIA under "prepay-&lt;order id&gt;".
        /// </summary>
        public static (IOrder Order, string PaymentId) PrepaidBanquet(Till till)
        {
            var session = till.CreateEditSession();
            var stub = session.CreateBanquet(DateTime.Now.AddHours(2), "банкет", null, new[] { till.GetTableById(Hall) });
            var reserve = till.SubmitChanges(session, null).Get(stub);
            var order = till.CreateOrder(Hall, Borsch);
            till.BindReserveToOrder(reserve, order, null);
            var paymentId = "prepay-" + order.Id;
            var payment = till.AddPreliminaryPaymentItem(200, ElsaviaData(paymentId), till.GetPaymentTypes().First(t => t.Id == Elsavia), order, null);
            till.ProcessPrepay(order, payment, null, null);
            return (order, paymentId);
        }

        /// <summary>
        /// The same order paid in cash, so the plug-in has no ELSAVIA payment to refund.
        /// </summary>
        public static IOrder CloseWithCash(Till till)
        {
            var order = till.CreateOrder(Hall, Borsch);
            till.AddPayment(order.Id, Cash, 390);
            till.PayOrder(order, null, null);
            return order;
        }

        /// <summary>The refund request the plug-in sent for the order.</summary>
        public static JObject Refund(ServiceStandIn service, string method, IOrder order) =>
            service.WaitReceived(m => (string)m["method"] == method && (Guid?)m["data"]?["order_id"] == order.Id, 5);

        /// <summary>
        /// Polls every 50 ms and fails an assertion after 10 s by default, rather than throwing
        /// TimeoutException as Steps.Eventually does.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "the plug-in did not get there in time");
                Thread.Sleep(50);
            }
        }
    }
}
