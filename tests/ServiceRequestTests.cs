/*
 * Checks how the plug-in answers requests sent through ServiceStandIn, and the till state those
 * requests leave behind. ServiceRun is a PluginRun that also passes a --logs-dir option with a
 * unique temp folder, where get_logs archives end up. xUnit builds one ServiceRun for the whole
 * class, so orders one test creates stay in the till for the tests after it. For that reason each
 * test works on its own table or looks only at orders it made. Settings.Default is process-wide,
 * so a value a test sets holds for later tests unless the test restores it.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>The run of the service-request tests: the stand-in keeps uploaded log archives in a temp folder.</summary>
    public class ServiceRun : PluginRun, IDisposable
    {
        /// <summary>
        /// Static so the constructor can hand it to the base before the instance exists and so
        /// tests can build expected archive paths; the "N" Guid format gives 32 hex digits with no
        /// dashes, so separate runs never share a folder.
        /// </summary>
        public static readonly string LogsDir = Path.Combine(Path.GetTempPath(), "elsavia-logs-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder goes to the base as the option pair "--logs-dir &lt;folder&gt;"; no other
        /// arguments are added.
        /// </summary>
        public ServiceRun() : base(new[] { "--logs-dir", LogsDir })
        {
        }

        /// <summary>
        /// Because ServiceRun lists IDisposable again, fixture disposal through the interface
        /// reaches this method rather than the inherited one. It runs the inherited Dispose first
        /// and then removes the folder.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
            // The recursive delete also removes the zip archives the get_logs tests save there.
            Directory.Delete(LogsDir, true);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one ServiceRun before the first test of this class and
    /// dispose it after the last one.
    /// </summary>
    public class ServiceRequestTests : IClassFixture<ServiceRun>
    {
        private readonly ServiceRun run;

        public ServiceRequestTests(ServiceRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// A null data argument becomes an empty JSON object inside ServiceStandIn.Request.
        /// </summary>
        private JObject Request(string method, object data = null) => run.Service.Request(method, data);

        [Fact]
        public void Ping_AnswersPong()
        {
            var answer = run.Service.Request("ping", new { timestamp = "2026-12-15T10:00:00Z" });

            // Both the description and data.module_status must carry these exact strings.
            Assert.Equal("pong", (string)answer["description"]);
            Assert.Equal("healthy", (string)answer["data"]["module_status"]);
        }

        [Fact]
        public void GetHallPlan_ListsSectionsOfThisGroupWithTables()
        {
            // Set before the request and never restored, so later tests in the process also run
            // with it switched on.
            Settings.Default.show_current_group = true;

            var plan = (JArray)Request("get_hall_plan")["data"]["hall_plan"];

            // Assert.Equal on sequences checks order as well as content: exactly these two
            // sections, in this order.
            Assert.Equal(new[] { "Основной зал", "Веранда" }, plan.Select(x => (string)x["section"]));
            Assert.Equal(new[] { 1, 2, 3, 4 }, plan[0]["tables"].Select(x => (int)x["number"]));
            // The first table of the second section must be Table10, compared through the id's
            // string form.
            Assert.Equal(Example.Table10.ToString(), (string)plan[1]["tables"][0]["id"]);
        }

        [Fact]
        public void GetTable_AnswersOpenOrdersWithLoyalty()
        {
            // The run's till is reused, so Maria stays attached to Table2Order for any later test
            // that reads that order.
            var till = run.Till;
            till.AddClientToOrder(till.GetOrderById(Example.Table2Order), till.GetClientById(Example.Maria), till.AuthenticateByPin("1111"));
            // A nonzero module id makes the answer carry a loyalty block; the finally block puts
            // it back to 0 for the tests that follow.
            Settings.Default.loyalty_module_id = 1001;
            try
            {
                // Assert.Single both checks that the table has exactly one order and returns that
                // order.
                var order = Assert.Single((JArray)Request("get_table", new { table_id = Example.Table2 })["data"]["orders"]);

                Assert.Equal(Example.Table2Order.ToString(), (string)order["order_uid"]);
                Assert.Equal("open", (string)order["status"]);
                // Item names are compared in order, and the second name must come through joined
                // with " / ".
                Assert.Equal(new[] { "Борщ", "Пицца Маргарита / Пицца Пепперони", "Лимонад домашний" }, order["items"].Select(x => (string)x["name"]));
                Assert.Equal("Сметана", (string)order["items"][0]["modifiers"][0]["name"]);
                Assert.Equal(350m, (decimal)order["loyalty"]["balance"]["bonus"]);
            }
            finally
            {
                Settings.Default.loyalty_module_id = 0;
            }
        }

        [Fact]
        public void CreateOrder_MakesOrderForGuestWithRequestedItems()
        {
            // No table_id is given. The test expects the order to get exactly one guest named
            // "Гость" and both items with the requested quantities.
            var answer = Request("create_order", new { items = new[] { new { id = Example.Borscht, quantity = 2 }, new { id = Example.Espresso, quantity = 1 } } });

            // The answer's order_uid is parsed back into a Guid so the order can be read from the
            // till itself.
            var order = run.Till.GetOrderById(Guid.Parse((string)answer["data"]["order"]["order_uid"]));
            Assert.Equal("Гость", Assert.Single(order.Guests).Name);
            Assert.Equal(new[] { "Борщ x2", "Эспрессо x1" }, run.Till.LiveItems(order.Id));
        }

        [Fact]
        public void CombineOrders_MovesItemsOfOtherOrdersIntoFirst()
        {
            // Two open orders on Table1: one with borscht, the other with espresso and lemonade.
            var first = run.Till.CreateOrder(Example.Table1, Example.Borscht);
            var second = run.Till.CreateOrder(Example.Table1, Example.Espresso, Example.Lemonade);

            // Only the table is named, and the answer's success flag must be true.
            Assert.True((bool)Request("combine_orders", new { table_id = Example.Table1 })["success"]);

            // The first order ends with its own item followed by the moved ones, in their original
            // order.
            Assert.Equal(new[] { "Борщ x1", "Эспрессо x1", "Лимонад домашний x1" }, run.Till.LiveItems(first.Id));
            // LiveItems leaves out deleted items, so the second order may still hold its items as
            // long as they are marked deleted.
            Assert.Empty(run.Till.LiveItems(second.Id));
        }

        [Fact]
        public void GetLastOrder_AnswersLastClosedOrderOfTable()
        {
            // Two closed orders on Table4, then an open one. The expected answer is the later
            // closed order, not the newest order.
            run.Till.CloseNewOrder(Example.Table4, Example.Borscht);
            var last = run.Till.CloseNewOrder(Example.Table4, Example.Espresso);
            run.Till.CreateOrder(Example.Table4, Example.Lemonade);

            var order = Request("get_last_order", new { table_id = Example.Table4 })["data"]["order"];

            Assert.Equal(last.Id.ToString(), (string)order["order_uid"]);
            // A closed order is reported with status "paid".
            Assert.Equal("paid", (string)order["status"]);
        }

        [Fact]
        public void GetLastOrder_TableWithoutClosedOrders_AnswersNoPaidOrders()
        {
            // No test in this class closes an order on Table3, so the plug-in finds nothing to
            // return.
            var answer = Request("get_last_order", new { table_id = Example.Table3 });

            Assert.False((bool)answer["success"]);
            Assert.Equal("NoPaidOrders", (string)answer["error_code"]);
        }

        [Fact]
        public void RepeatedRequestId_GetsStoredAnswerWithoutRunningAgain()
        {
            // Both calls reuse this id. Ask only takes answers that arrive after those already
            // logged for the id, so the second call waits for a fresh reply.
            var id = Guid.NewGuid().ToString();
            var data = new { items = new[] { new { id = Example.Borscht, quantity = 1 } } };
            // The order count is read before any request. If it grows by exactly 1, the second
            // request did not create another order.
            int before = run.Till.GetOrders().Count;

            var first = run.Service.Ask(id, "create_order", data);
            var second = run.Service.Ask(id, "create_order", data);

            Assert.Equal((string)first["data"]["order"]["order_uid"], (string)second["data"]["order"]["order_uid"]);
            Assert.Equal(before + 1, run.Till.GetOrders().Count);
        }

        [Fact]
        public void UnknownMethod_AnswersSuccessNotImplemented()
        {
            // Even an unknown method gets success true. The till log line is what shows the
            // request reached the plug-in.
            var answer = Request("no_such_method", new { });

            Assert.True((bool)answer["success"]);
            Assert.Contains(run.Till.Log.Lines, x => x.Contains("no_such_method not implemented"));
        }

        [Fact]
        public void GetLogs_SendsArchiveInBlocksThenFinalMessage()
        {
            // With need_blocks 3, the archive is expected to arrive in three parts with indexes 0,
            // 1 and 2.
            Settings.Default.need_blocks = 3;
            // TillDataFolder puts a uniquely named log file in the plug-in's data folder, so the
            // archive must contain it under logs/.
            using (var folder = new TillDataFolder())
            {
                var id = Guid.NewGuid().ToString();
                // Send is used instead of Request because the reply comes as several messages: the
                // blocks carry request_id, and only the final message carries id.
                run.Service.Send(new { method = "get_logs", id, request_id = "r-" + id, version = "1", data = new { } });

                // The final message is the one whose id matches, and its method is set_server_logs
                // rather than get_logs.
                var final = run.Service.WaitReceived(x => (string)x["id"] == id);
                Assert.Equal("set_server_logs", (string)final["method"]);
                Assert.True((bool)final["success"]);
                // Blocks are picked out by the quoted request_id in the raw line, then by having
                // data.part. Substring(3) strips the "<< " prefix.
                var blocks = run.Service.Lines.Where(x => x.StartsWith("<< ") && x.Contains("\"r-" + id + "\""))
                    .Select(x => JObject.Parse(x.Substring(3))["data"]?["part"]).Where(x => x != null).ToList();
                Assert.Equal(new[] { 0, 1, 2 }, blocks.Select(x => (int)x["index"]));
                // The id of block 0 names the zip that the service process saved in LogsDir.
                var path = Path.Combine(ServiceRun.LogsDir, (int)blocks[0]["id"] + ".zip");
                // The stand-in opened the reassembled archive as a zip; its central directory names the files.
                Assert.EndsWith("entries)", run.Service.WaitLine(x => x.StartsWith("logs saved " + path)));
                var bytes = File.ReadAllBytes(path);
                // The archive ends with its end-of-central-directory record, unpadded by the last block.
                Assert.Equal(0x06054b50, BitConverter.ToInt32(bytes, bytes.Length - 22));
                // ZIP stores entry names uncompressed, so decoding the whole file as UTF-8 is
                // enough to search for them.
                var names = System.Text.Encoding.UTF8.GetString(bytes);
                Assert.Contains("logs/" + folder.LogName, names);
                Assert.Contains("front.log", names);
                Assert.Contains("terminal.txt", names);
            }
        }

        [Fact]
        public void GetLogs_WhileUploadRuns_AnswersTimeout()
        {
            // With two blocks per upload, the first upload is still running when the second
            // request arrives.
            Settings.Default.need_blocks = 2;
            using (new TillDataFolder())
            {
                var ids = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
                // Both requests are written back to back, without waiting for either one to be
                // answered.
                foreach (var id in ids)
                    run.Service.Send(new { method = "get_logs", id, request_id = "r-" + id, version = "1", data = new { } });

                // The refusal is the only reply with method get_logs; a successful upload ends
                // with set_server_logs, so this matches just the refused request.
                var refused = run.Service.WaitReceived(x => ids.Contains((string)x["id"]) && (string)x["method"] == "get_logs");
                Assert.Equal("TIMEOUT", (string)refused["error_code"]);
                // The other id is the one that was not refused, and its upload must end with
                // success.
                var other = ids.Single(x => x != (string)refused["id"]);
                Assert.True((bool)run.Service.WaitReceived(x => (string)x["id"] == other)["success"]);
                // The upload lets a new one start only after its final message has gone out.
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
