/*
 * Drives the plug-in's booking requests end to end. Each test sends a request through run.Service
 * and checks the answer, then reads the resulting reserve, order or log back through run.Till. All
 * tests of the class share one PluginRun, so the till keeps every reserve made earlier. NextDay
 * gives each hold its own date so that holds never collide, and the constructor restores the
 * timeout settings that two tests shorten. The timeout tests wait for a message the plug-in sends
 * on its own, either with WaitReceived or by polling the till log with SpinWait.SpinUntil.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>hold_booking, confirm_prepayment and the auto-cancel of an unpaid hold.</summary>
    public class BookingTests : IClassFixture<PluginRun>
    {
        /// <summary>
        /// Fixed ids the tests expect the till to know: two tables that holds are placed on, and
        /// the client whose id a confirmed order must carry.
        /// </summary>
        private static readonly Guid Table3 = Guid.Parse("844a73af-d8aa-41b9-ae34-c48a4a7c7255");
        private static readonly Guid Table4 = Guid.Parse("46d298a7-131e-47a8-a63f-f585bf828855");
        private static readonly Guid Maria = Guid.Parse("aa041f1b-94a1-4508-9703-e7ddba848625");
        /// <summary>
        /// The phone of the Maria client, so a hold with it finds that client rather than creating
        /// one.
        /// </summary>
        private const string MariaPhone = "+7 900 123-45-67";
        /// <summary>
        /// Static, so the counter survives xUnit making a new instance for every test. It starts at
        /// 0, so the first NextDay is tomorrow.
        /// </summary>
        private static int lastDay;

        private readonly PluginRun run;

        /// <summary>
        /// Runs before every test, so the short settings of a timeout test never reach the next
        /// test.
        /// </summary>
        public BookingTests(PluginRun run)
        {
            this.run = run;
            // A hold resets booking_timeout from initial_timeout; both stay at their defaults unless a test needs less.
            Settings.Default.booking_timeout = TimeSpan.FromMinutes(5);
            Settings.Default.initial_timeout = 300000;
        }

        /// <summary>The client is found by phone, or created with the requested name.</summary>
        [Theory]
        [InlineData(MariaPhone, "Мария Иванова")]
        [InlineData("+7 911 765-43-21", "Пётр Сидоров")]
        public void HoldBooking_CreatesBanquetWithItsClientAndAnswersPending(string phone, string clientName)
        {
            var date = NextDay();

            // The first row's phone finds the known client, so her stored name wins over the fixed
            // first and last name in Hold. The second phone is new, so the created client takes
            // the name from Hold.
            var answer = Hold(phone, Table3, date, "19:30:00", 150);

            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal("pending", (string)answer["data"]["status"]);
            var reserve = run.Till.GetReserveById((Guid)answer["data"]["booking_id"]);
            Assert.Equal(clientName, reserve.Client.Name);
            Assert.Equal(phone, reserve.Client.Phones.Single());
            // "19:30:00" becomes the date plus 19.5 hours, and the duration of 150 is in minutes.
            Assert.Equal(date.AddHours(19.5), reserve.EstimatedStartTime);
            Assert.Equal(TimeSpan.FromMinutes(150), reserve.Duration);
            // The guest count and the comment come from the fixed values in Hold.
            Assert.Equal(6, reserve.GuestsCount);
            Assert.Equal("Торт к 21:00", reserve.Comment);
            Assert.Equal(Table3, reserve.Tables.Single().Id);
        }

        /// <summary>A second hold on a table held from 19:00 to 21:00 that day.</summary>
        [Theory]
        [InlineData("7701234567", "20:00:00", "TableUnavailable")]
        [InlineData("7701234567", "17:00:00", null)] // ends at 19:00, as the held one starts
        [InlineData("7701234567", "21:00:00", null)] // starts at 21:00, as the held one ends
        [InlineData("0000000000", "22:00:00", "InvalidInn")]
        public void HoldBooking_SecondHold_IsRefusedForOverlapOrUnknownInn(string inn, string time, string code)
        {
            // Holds Table4 from 19:00 for 120 minutes, that is until 21:00.
            var date = NextDay();
            Assert.True((bool)Hold(MariaPhone, Table4, date, "19:00:00", 120)["success"]);

            var answer = Hold(MariaPhone, Table4, date, time, 120, inn);

            // The rows show that the bounds are exclusive. 17:00 plus 120 minutes ends exactly at
            // 19:00, and 21:00 starts exactly when the held one ends; both pass, while 20:00 falls
            // inside. 22:00 overlaps nothing, so the InvalidInn code comes from the inn alone.
            Assert.Equal(code, (string)answer["error_code"]);
            // A booking_id comes back exactly when there is no error code.
            Assert.Equal(code == null, answer["data"]?["booking_id"] != null);
        }

        [Fact]
        public void ConfirmPrepayment_PutsElsaviaPrepaymentOnTheBanquetOrder()
        {
            // Held with MariaPhone, so the booking's client is Maria and the order must carry her
            // id.
            var bookingId = (Guid)Hold(MariaPhone, Table3, NextDay(), "18:00:00", 120)["data"]["booking_id"];

            var answer = run.Service.Request("confirm_prepayment", new { booking_id = bookingId, prepayment_amount = 1000, inn = "7701234567" });

            Assert.True((bool)answer["success"], answer.ToString());
            var order = run.Till.GetReserveById(bookingId).Order;
            Assert.Equal(bookingId, order.ReserveId);
            Assert.Equal(Maria, order.CustomerIds.Single());
            Assert.True(order.WasPrepaid);
            var prepayment = order.Payments.Single();
            // Joins the type name, sum, prepay flag and status into one string so that a failure
            // shows all four. The empty text for a payment that is not a prepay makes the flag
            // part of the match.
            Assert.Equal("ELSAVIA 1000 prepay Confirmed", $"{prepayment.Type.Name} {prepayment.Sum:0} {(prepayment.IsPrepay ? "prepay" : "")} {prepayment.Status}");
            // The till must also get a notification naming the order number and the 1000 paid.
            Assert.Contains(run.Till.Messages, m => m.Kind == TillMessageKind.Notification && m.Text.Contains($"Заказ {order.Number} - Внесена частичная оплата 1000"));
        }

        /// <summary>A banquet the till made, with an order but no client: the e-mail goes on the cheque alone.</summary>
        [Fact]
        public void ConfirmPrepayment_WithEmailOnABanquetWithoutClient_PutsThePrepayment()
        {
            // Built through the till's own edit session with a null client, unlike the holds,
            // which go through the service.
            var session = run.Till.CreateEditSession();
            var stub = session.CreateBanquet(NextDay().AddHours(13), "банкет", null, new[] { run.Till.GetTableById(Table4) });
            var reserve = run.Till.SubmitChanges(session, null).Get(stub);
            var order = run.Till.CreateOrder(Table4, Example.Borscht);
            // Binds the banquet to an order so that the prepayment has an order to land on.
            run.Till.BindReserveToOrder(reserve, order, null);

            var answer = run.Service.Request("confirm_prepayment", new { booking_id = reserve.Id, prepayment_amount = 300, inn = "7701234567", email = "guest@example.org" });

            Assert.True((bool)answer["success"], answer.ToString());
            Assert.True(run.Till.GetOrderById(order.Id).WasPrepaid);
        }

        [Fact]
        public void ConfirmPrepayment_UnknownBooking_AnswersBanquetNotFound()
        {
            // A fresh Guid that no hold ever made.
            var answer = run.Service.Request("confirm_prepayment", new { booking_id = Guid.NewGuid(), prepayment_amount = 1000, inn = "7701234567" });

            Assert.Equal("BanquetNotFound", (string)answer["error_code"]);
        }

        [Fact]
        public void UnpaidHold_IsCancelledAfterBookingTimeoutAndTheServiceIsTold()
        {
            // Sets both timeouts to one second, the first as a TimeSpan and the second in
            // milliseconds.
            Settings.Default.booking_timeout = TimeSpan.FromSeconds(1);
            Settings.Default.initial_timeout = 1000;
            // The id is read as a string so it can be compared with booking_id in the plug-in's
            // message.
            var bookingId = (string)Hold(MariaPhone, Table3, NextDay(), "20:00:00", 120)["data"]["booking_id"];

            // Blocks until the plug-in sends update_booking_status for this booking.
            var told = run.Service.WaitReceived(x => (string)x["method"] == "update_booking_status" && (string)x["data"]?["booking_id"] == bookingId);

            Assert.False((bool)told["data"]["paid"]);
            // The till's reserve is cancelled before the service is told.
            Assert.Equal(ReserveStatus.Closed, run.Till.GetReserveById(Guid.Parse(bookingId)).Status);
        }

        /// <summary>The service is down when the hold times out: the till's cancel stands, and the retry a minute later tells the service.</summary>
        [Fact]
        public void UnpaidHold_ServiceDownAtTimeout_IsToldOnTheRetry()
        {
            // Two seconds this time, which leaves room to shut the service down before the hold
            // times out.
            Settings.Default.booking_timeout = TimeSpan.FromSeconds(2);
            Settings.Default.initial_timeout = 2000;
            var bookingId = (string)Hold(MariaPhone, Table3, NextDay(), "20:00:00", 120)["data"]["booking_id"];
            // The port is kept so that the new service listens where the plug-in last connected.
            var port = new Uri(run.Service.Url).Port;
            run.Service.Dispose();

            // Polls the till log for up to 10000 ms for the failed first auto-cancel attempt on
            // this booking.
            Assert.True(SpinWait.SpinUntil(() => run.Till.Log.Lines.Any(x => x.Contains($"попытка 1 автоотмены брони {bookingId} не удалась")), 10000));
            Assert.Equal(ReserveStatus.Closed, run.Till.GetReserveById(Guid.Parse(bookingId)).Status);
            run.Service = new ServiceStandIn("--port", port.ToString());

            // Passes a longer wait argument of 90 so that the wait covers the retry.
            var told = run.Service.WaitReceived(x => (string)x["method"] == "update_booking_status" && (string)x["data"]?["booking_id"] == bookingId, 90);
            Assert.False((bool)told["data"]["paid"]);
        }

        /// <summary>The status waiter of every hold ends; an earlier hold's waiter leaves no lock behind.</summary>
        [Fact]
        public void HoldBooking_EveryHoldsStatusWaiterEnds()
        {
            // Each call to NextDay gives a new date, so the two holds are on different days. The
            // request ids under "id", not the booking ids, name the waiters in the log.
            var first = (string)Hold(MariaPhone, Table3, NextDay(), "12:00:00", 60)["id"];
            var second = (string)Hold(MariaPhone, Table3, NextDay(), "12:00:00", 60)["id"];

            foreach (var id in new[] { first, second })
                Assert.True(SpinWait.SpinUntil(() => run.Till.Log.Lines.Any(x => x.Contains($"ответ на запрос {id}, который уже не ждём")), 5000), id);
        }

        // ---- helpers

        /// <summary>A day of its own for each hold group, so holds of other tests never overlap.</summary>
        private static DateTime NextDay() => DateTime.Today.AddDays(Interlocked.Increment(ref lastDay));

        /// <summary>
        /// Every hold uses the same name, guest count and comment so the tests can check them. The
        /// default inn 7701234567 is the one the tests treat as known, as opposed to 0000000000.
        /// The date is sent as yyyy-MM-dd, with the time in its own field.
        /// </summary>
        private JObject Hold(string phone, Guid table, DateTime date, string time, int duration, string inn = "7701234567") =>
            run.Service.Request("hold_booking", new
            {
                inn,
                phone,
                first_name = "Пётр",
                last_name = "Сидоров",
                date = date.ToString("yyyy-MM-dd"),
                time,
                duration,
                table_id_list = new[] { table },
                event_type = "День рождения",
                comment = "Торт к 21:00",
                guest_count = 6,
            });
    }
}
