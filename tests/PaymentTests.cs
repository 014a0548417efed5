/*
 * Exercises intent_pay_order and pay_order end to end. Each test makes an order in the in-memory
 * till, or uses Table2Order from its data, sends a request through the service, then reads the
 * order, its payments, cheques and till messages back from run.Till. intent_pay_order enters the
 * ELSAVIA payment and leaves the order open; pay_order closes it and must reuse what an earlier
 * intent entered. Orders with items on both registers, Кухня and Бар, become one child order per
 * register, and partial payments move the paid items to a linked new order. xUnit makes a new
 * instance per test while the fixture and Settings stay shared, so the constructor resets the two
 * flags each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>intent_pay_order, pay_order and the reply cache through pay_order.</summary>
    public class PaymentTests : IClassFixture<PluginRun>
    {
        /// <summary>
        /// Table10 is on the Веранда, where an order is fiscalized before payment; Table1 is in the
        /// main hall. Both are also used by PaymentTypeMissingTests.
        /// </summary>
        internal static readonly Guid Table1 = Guid.Parse("eb839134-ff30-4810-b678-9f87ac35a0a0");
        internal static readonly Guid Table10 = Guid.Parse("7e3dcdcf-842f-4305-9f13-a570674dd0e8");
        /// <summary>
        /// An order already in the till's data with items on both registers: Кухня 1600 and Бар
        /// 580, 2180 in all.
        /// </summary>
        internal static readonly Guid Table2Order = Guid.Parse("2f8c1d7e-5b43-4a96-8e0f-c71a3d92b645");
        private static readonly Guid Borscht = Guid.Parse("588e6ee8-4a5f-48fb-8090-8de849a47b01");   // 390, Кухня
        private static readonly Guid Steak = Guid.Parse("cdf43df2-5f7c-4395-b24c-6a225a60815c");     // 1450, Кухня
        private static readonly Guid Lemonade = Guid.Parse("87ca7e31-ef4a-49f8-beb1-1b609ddcfcc6");  // 290, Бар
        /// <summary>
        /// Id of the plug-in's payment type; tests pick the plug-in's payment out of an order's
        /// payments by it.
        /// </summary>
        private static readonly Guid Elsavia = Guid.Parse("0b7f6a53-8d3e-4c61-9a2f-5e41c7d8b920");

        private readonly PluginRun run;

        public PaymentTests(PluginRun run)
        {
            this.run = run;
            // Every test starts from these values; a test that needs another value sets it first
            // thing.
            Settings.Default.multi_entity_enabled = false;
            Settings.Default.close_order_on_payment = true;
        }

        [Fact]
        public void IntentPayOrder_LeavesOrderOpenWithElsaviaPaymentAndFiscalCheque()
        {
            // Borscht 390 plus Steak 1450 is 1840, the full sum, both on Кухня, so nothing is
            // split.
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);

            var answer = run.Service.Request("intent_pay_order", new { order_id = order.Id, sum = 1840 });

            Assert.True((bool)answer["success"], answer.ToString());
            order = run.Till.GetOrderById(order.Id);
            // The intent leaves the order in Bill status with one fiscal cheque that is not a
            // refund.
            Assert.Equal(OrderStatus.Bill, order.Status);
            Assert.True(order.IsFiscalizedBeforePayment);
            Assert.Single(run.Till.Cheques, c => c.OrderId == order.Id && !c.IsRefund);
            // The payment's service data carries the request id and the Кухня INN.
            var data = ServiceData(order.Payments.Single(p => p.Type.Id == Elsavia && p.Sum == 1840));
            Assert.Equal((string)answer["id"], (string)data["id"]);
            Assert.Equal("7701234567", (string)data["inn"]);
        }

        [Fact]
        public void IntentPayOrder_PartialPayment_MovesPaidItemsToLinkedNewOrder()
        {
            // A partial payment goes ahead only with this flag on; the refusal with it off is a
            // case of PayOrder_RequestNotMatchingTheOrder_IsRefused.
            Settings.Default.multi_entity_enabled = true;
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);

            // Only Borscht, 390, is asked. It moves into a new order that gets the payment and
            // Bill status, while the original keeps Steak and no payment.
            var answer = run.Service.Request("intent_pay_order", new { order_id = order.Id, sum = 390, items = Items(order, Borscht) });

            var paid = PaidPart(answer, order, Borscht);
            Assert.Equal(OrderStatus.Bill, paid.Status);
            Assert.Equal(390, paid.Payments.Single(p => p.Type.Id == Elsavia).Sum);
            Assert.Empty(run.Till.GetOrderById(order.Id).Payments);
        }

        [Fact]
        public void IntentPayOrder_Table2_IsSplitBetweenCashRegistersIntoChildrenWithTheirParts()
        {
            // No items are given, yet the order spans two registers. It must be deleted, with one
            // unclosed child per register, each paid its own part of 2180.
            var answer = run.Service.Request("intent_pay_order", new { order_id = Table2Order, sum = 2180 });

            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal(OrderStatus.Deleted, run.Till.GetOrderById(Table2Order).Status);
            var children = Children(answer, Table2Order);
            // Children come back in the answer's order, Кухня first, each with the INN of its
            // point of sale, as PaymentPlace checks.
            Assert.Equal(new[] { "Кухня 1600", "Бар 580" }, children.Select(PaymentPlace));
            Assert.All(children, c => Assert.NotEqual(OrderStatus.Closed, c.Status));
            // Only the register of Кухня supports OFD, so only its part gets a cheque before payment.
            Assert.Equal(new[] { true, false }, children.Select(c => c.IsFiscalizedBeforePayment));
        }

        [Fact]
        public void PayOrder_ClosesOrderWithElsaviaPayment()
        {
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);

            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1840 });

            Assert.True((bool)answer["success"], answer.ToString());
            // The answer lists the order as paid. In the till it must be Closed with one ELSAVIA
            // payment of 1840 carrying the request id, and one cheque.
            Assert.Equal("paid", (string)answer["data"]["orders"][0]["status"]);
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal((string)answer["id"], (string)ServiceData(order.Payments.Single(p => p.Type.Id == Elsavia && p.Sum == 1840))["id"]);
            Assert.Single(run.Till.Cheques, c => c.OrderId == order.Id);
        }

        [Fact]
        public void PayOrder_PartialPayment_ClosesOnlyThePaidItems()
        {
            Settings.Default.multi_entity_enabled = true;
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);

            // Steak, 1450, is paid and its new order closed, while the original with Borscht stays
            // New.
            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1450, items = Items(order, Steak) });

            var paid = PaidPart(answer, order, Steak);
            Assert.Equal(OrderStatus.Closed, paid.Status);
            Assert.Equal(1450, paid.Payments.Single(p => p.Type.Id == Elsavia).Sum);
            Assert.Equal(OrderStatus.New, run.Till.GetOrderById(order.Id).Status);
        }

        [Theory]
        [InlineData(false)] // pay_order splits the order itself
        [InlineData(true)]  // intent_pay_order has split it and paid the children before
        public void PayOrder_OrderOnTwoCashRegisters_ClosesEachChildPaidOnceWithItsPart(bool intentFirst)
        {
            // Borscht 390 on Кухня and Lemonade 290 on Бар make 680, to be split into two
            // children.
            var order = run.Till.CreateOrder(Table1, Borscht, Lemonade);
            // With intentFirst the children already exist and are paid when pay_order comes. The
            // result must still be each child closed once with its own part.
            if (intentFirst)
                Assert.True((bool)run.Service.Request("intent_pay_order", new { order_id = order.Id, sum = 680 })["success"]);

            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 680 });

            Assert.True((bool)answer["success"], answer.ToString());
            var children = Children(answer, order.Id);
            Assert.Equal(new[] { "Кухня 390", "Бар 290" }, children.Select(PaymentPlace));
            Assert.All(children, c => Assert.Equal(OrderStatus.Closed, c.Status));
        }

        [Fact]
        public void PayOrder_WithBonuses_WritesThemOffWithTheLoyaltyPaymentType()
        {
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);

            // Of 1840, 100 is paid with bonuses and 1740 with ELSAVIA. The closed order holds
            // both, ELSAVIA first.
            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1740, bonus_to_apply = 100 });

            Assert.True((bool)answer["success"], answer.ToString());
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(new[] { "ELSAVIA 1740", "Бонусы 100" }, order.Payments.Select(p => $"{p.Type.Name} {p.Sum:0}"));
        }

        [Fact]
        public void PayOrder_AfterIntentOnOneCashRegister_ClosesWithTheIntentsOnePayment()
        {
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);
            // The intent has entered the 1840 payment and the cheque. pay_order must add neither a
            // second payment nor a second cheque.
            Assert.True((bool)run.Service.Request("intent_pay_order", new { order_id = order.Id, sum = 1840 })["success"]);

            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1840 });

            Assert.True((bool)answer["success"], answer.ToString());
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(new[] { "ELSAVIA 1840" }, order.Payments.Select(p => $"{p.Type.Name} {p.Sum:0}"));
            Assert.Single(run.Till.Cheques, c => c.OrderId == order.Id);
        }

        /// <summary>pay_order closes the order with the payment and the bonus the intent entered, neither entered again.</summary>
        [Theory]
        [InlineData(true)]  // Веранда: the order fiscalized before payment is closed as it stands
        [InlineData(false)] // Основной зал: the order goes through the payment steps again
        public void PayOrder_AfterIntentWithBonuses_ClosesWithTheIntentsPayments(bool veranda)
        {
            // 1340 plus 500 in bonuses is 1840. Either table must end with exactly these two
            // payments.
            var order = run.Till.CreateOrder(veranda ? Table10 : Table1, Borscht, Steak);
            Assert.True((bool)run.Service.Request("intent_pay_order", new { order_id = order.Id, sum = 1340, bonus_to_apply = 500 })["success"]);

            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1340, bonus_to_apply = 500 });

            Assert.True((bool)answer["success"], answer.ToString());
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(new[] { "ELSAVIA 1340", "Бонусы 500" }, order.Payments.Select(p => $"{p.Type.Name} {p.Sum:0}"));
        }

        [Fact]
        public void PayOrder_ClosedCafeSession_AnswersCashRegisterSessionIsClosed()
        {
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);
            // With the cafe session closed, pay_order is refused and the order stays New. The
            // finally reopens the session for the other tests.
            run.Till.CloseCafeSession();
            try
            {
                var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1840 });

                Assert.Equal("CashRegisterSessionIsClosed", (string)answer["error_code"]);
                Assert.Equal(OrderStatus.New, run.Till.GetOrderById(order.Id).Status);
            }
            finally
            {
                run.Till.OpenCafeSession();
            }
        }

        /// <summary>A busy register answers UnknownError (retry later); the retry, once it is free, pays the sum once.</summary>
        [Theory]
        [InlineData(false)] // the close of the order fails
        [InlineData(true)]  // the cheque before payment of a Веранда order fails
        public void PayOrder_BusyRegister_AnswersUnknownErrorAndTheRetryPaysOnce(bool chequeBeforePayment)
        {
            var order = run.Till.CreateOrder(chequeBeforePayment ? Table10 : Table1, Borscht, Steak);
            // A failure whose details say the register is busy. On Table10 it hits the cheque
            // printed before payment, on Table1 the closing of the order.
            var busy = new PaymentActionFailedException("Ошибка ФР", "Фискальный регистратор занят");
            if (chequeBeforePayment)
                run.Till.FailNextFiscalPrint(busy);
            else
                run.Till.FailNextOrderPayment(busy);

            // The first call fails and the second succeeds. An ELSAVIA total of 1840 rather than
            // 3680 shows the retry did not add to a payment left by the failed try.
            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1840 });
            Assert.Equal("UnknownError", (string)answer["error_code"]);
            Assert.NotEqual(OrderStatus.Closed, run.Till.GetOrderById(order.Id).Status);

            answer = run.Service.Request("pay_order", new { order_id = order.Id, sum = 1840 });
            Assert.True((bool)answer["success"], answer.ToString());
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(1840, order.Payments.Where(p => p.Type.Id == Elsavia).Sum(p => p.Sum));
        }

        /// <summary>Requests that cannot be paid as asked are refused, and the order is left unpaid and unsplit.</summary>
        [Theory]
        [InlineData(false, 9999, 0, 0, "RefundNeeded")]  // the sum matches no order
        [InlineData(false, 390, 0, 1, "RefundNeeded")]   // a partial payment without multi_entity_enabled
        [InlineData(false, 1840, 0, 3, "OrderNotFound")] // more of an item than the order holds
        [InlineData(true, 580, 100, 0, "RefundNeeded")]  // bonuses on an order split between cash registers
        public void PayOrder_RequestNotMatchingTheOrder_IsRefused(bool twoCashRegisters, decimal sum, decimal bonus, int borscht, string code)
        {
            // The second product is Lemonade on Бар when twoCashRegisters, else Steak. 580 is 680
            // less the 100 in bonuses.
            var order = run.Till.CreateOrder(Table1, Borscht, twoCashRegisters ? Lemonade : Steak);
            // A non-zero borscht asks that quantity of the order's first line; 3 is more than the
            // line holds.
            var items = borscht == 0 ? null : new[] { new { id = order.Items[0].Id, quantity = borscht } };

            var answer = run.Service.Request("pay_order", new { order_id = order.Id, sum, bonus_to_apply = bonus, items });

            Assert.Equal(code, (string)answer["error_code"]);
            order = run.Till.GetOrderById(order.Id);
            // Whatever the refusal, the order stays New with no payment.
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void PayOrder_LockedOrder_AnswersOrderBlockedAndTheSameIdRunsAgainOnceUnlocked()
        {
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);
            // Both calls use this id. Because the second must pay, the OrderBlocked answer must
            // not be given again for the repeated id.
            var id = Guid.NewGuid().ToString();
            run.Till.Lock(order.Id);

            var answer = Answer(id, "pay_order", new { order_id = order.Id, sum = 1840 });
            Assert.Equal("OrderBlocked", (string)answer["error_code"]);
            // The refusal is also shown at the till as an error message.
            Assert.Contains(run.Till.Messages, m => m.Kind == TillMessageKind.Error && m.Text.Contains("заблокирован"));

            run.Till.Unlock(order.Id);
            answer = Answer(id, "pay_order", new { order_id = order.Id, sum = 1840 });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal(OrderStatus.Closed, run.Till.GetOrderById(order.Id).Status);
        }

        /// <summary>With close_order_on_payment off the order stays open, so only the cache keeps a repeat from paying again.</summary>
        [Fact]
        public void PayOrder_RepeatedId_GetsTheStoredAnswerWithoutPayingAgain()
        {
            Settings.Default.close_order_on_payment = false;
            var order = run.Till.CreateOrder(Table1, Borscht, Steak);
            var id = Guid.NewGuid().ToString();

            var first = Answer(id, "pay_order", new { order_id = order.Id, sum = 1840 });
            var repeat = Answer(id, "pay_order", new { order_id = order.Id, sum = 1840 });

            Assert.True((bool)first["success"], first.ToString());
            // The repeat must equal the first answer token for token. The order still holds one
            // payment, and the till shows a paid notification for it.
            Assert.True(JToken.DeepEquals(first, repeat), repeat.ToString());
            order = run.Till.GetOrderById(order.Id);
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Single(order.Payments);
            Assert.Contains(run.Till.Messages, m => m.Kind == TillMessageKind.Notification && m.Text.Contains($"Заказ {order.Number} - Оплачен"));
        }

        // ---- helpers

        /// <summary>The service data the plug-in keeps on its payment (request id, INN and name of the point of sale).</summary>
        private static JObject ServiceData(IPaymentItem payment) =>
            JObject.Parse(((CardPaymentItemAdditionalData)payment.AdditionalData).CardNumber);

        /// <summary>
        /// Request items: the id of the order line with the given product, quantity 1. Single
        /// throws if the product is on no line or on several.
        /// </summary>
        private static object Items(IOrder order, Guid product) =>
            new[] { new { id = order.Items.Single(i => ((IOrderProductItem)i).Product.Id == product).Id, quantity = 1 } };

        /// <summary>
        /// The order the answer lists: a new one holding only the paid product, linked to the original in both directions
        /// through external data, while the original keeps the rest.
        /// </summary>
        private IOrder PaidPart(JObject answer, IOrder original, Guid product)
        {
            // Fails on a failed answer first, so the checks below never look up an order that does
            // not exist.
            Assert.True((bool)answer["success"], answer.ToString());
            // A partial payment answer must list exactly one order: the new one.
            var paid = run.Till.GetOrderById((Guid)answer["data"]["orders"].Single()["order_uid"]);
            Assert.NotEqual(original.Id, paid.Id);
            Assert.Equal(product, ((IOrderProductItem)paid.Items.Single()).Product.Id);
            Assert.DoesNotContain(run.Till.GetOrderById(original.Id).Items, i => ((IOrderProductItem)i).Product.Id == product);
            // Links are read from the order's external data. The original lists the new order in
            // ChildOrders, and the new one names the original in MainOrderId.
            Assert.Contains(paid.Id, Link(original)["ChildOrders"].Select(x => (Guid)x));
            Assert.Equal(original.Id, (Guid)Link(paid)["MainOrderId"]);
            return paid;
        }

        private JObject Link(IOrder order) => JObject.Parse(run.Till.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData"));

        /// <summary>The orders of the answer, each a child of the parent in the till and in the answer.</summary>
        private IOrder[] Children(JObject answer, Guid parentId)
        {
            // Every listed order must name parentId in parent_order_uuid. The orders are read from
            // the till in the answer's order, which callers compare with Кухня then Бар.
            var orders = answer["data"]["orders"].ToArray();
            Assert.All(orders, o => Assert.Equal(parentId, (Guid)o["parent_order_uuid"]));
            return orders.Select(o => run.Till.GetOrderById((Guid)o["order_uid"])).ToArray();
        }

        /// <summary>"point of sale sum" of the order's only ELSAVIA payment, checking the INN it carries.</summary>
        private static string PaymentPlace(IOrder order)
        {
            // Each child must carry exactly one ELSAVIA payment.
            var payment = order.Payments.Single(p => p.Type.Id == Elsavia);
            var data = ServiceData(payment);
            // A Кухня payment must carry 7701234567 and any other 7707654321, the pairs of
            // pos_inn.
            Assert.Equal((string)data["name"] == "Кухня" ? "7701234567" : "7707654321", (string)data["inn"]);
            return $"{data["name"]} {payment.Sum:0}";
        }

        /// <summary>Sends a request under the given id and returns the plug-in's answer sent after it.</summary>
        private JObject Answer(string id, string method, object data)
        {
            // Only lines logged after this count is taken can match. Otherwise an earlier answer
            // under a repeated id would be found again.
            var before = run.Service.Lines.Count;
            // Sends the raw message instead of calling Request, so the test chooses the id.
            run.Service.Send(new { method, id, data, request_id = "r-" + id, version = "1" });
            // Answers are lines starting with "<< " whose id equals the sent one. The
            // three-character prefix is cut off before parsing.
            var line = run.Service.WaitLine(x => x.StartsWith("<< ") && run.Service.Lines.Skip(before).Contains(x)
                                                 && (string)JObject.Parse(x.Substring(3))["id"] == id);
            return JObject.Parse(line.Substring(3));
        }
    }

    /// <summary>pay_order on a till that has no payment type of the plug-in.</summary>
    public class PaymentTypeMissingTests : IClassFixture<PaymentTypeMissingTests.TillWithoutElsavia>
    {
        private readonly TillWithoutElsavia run;

        public PaymentTypeMissingTests(TillWithoutElsavia run)
        {
            this.run = run;
        }

        [Fact]
        public void PayOrder_TillWithoutElsaviaPaymentType_AnswersCurrencyNotFound()
        {
            // Table2Order exists in the till's data. Without the payment type the answer is
            // CurrencyNotFound and no payment is entered.
            var answer = run.Service.Request("pay_order", new { order_id = PaymentTests.Table2Order, sum = 2180 });

            Assert.Equal("CurrencyNotFound", (string)answer["error_code"]);
            Assert.Empty(run.Till.GetOrderById(PaymentTests.Table2Order).Payments);
        }

        /// <summary>As PluginRun, with the ELSAVIA payment type taken out of example/restaurant.json.</summary>
        public sealed class TillWithoutElsavia : IDisposable
        {
            public TillWithoutElsavia()
            {
                // Raises the thread pool minimum to 64 worker and 64 I/O threads, so that many are
                // available at once rather than added gradually.
                ThreadPool.SetMinThreads(64, 64);
                // Reads restaurant.json from the test output folder and removes the payment type
                // keyed ElsaviaPayment; Single throws unless exactly one matches.
                var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json")));
                data["paymentTypes"].Single(t => (string)t["paymentSystemKey"] == "ElsaviaPayment").Remove();
                // The till is installed and the settings reset before ws_url is set to the
                // service's address. Then the plug-in is created, so it connects there, and the
                // constructor waits for the connected line.
                Till = Till.FromJson(data.ToString());
                Till.Install();
                Settings.Default.Reset();
                Service = new ServiceStandIn();
                Settings.Default["ws_url"] = Service.WebSocketUrl;
                Plugin = new TallaRel();
                Service.WaitLine(x => x.StartsWith("connected"));
            }

            public Till Till { get; }
            public ServiceStandIn Service { get; }
            public TallaRel Plugin { get; }

            public void Dispose()
            {
                // Disposes the plug-in before the service it is connected to.
                Plugin.Dispose();
                Service.Dispose();
            }
        }
    }
}
