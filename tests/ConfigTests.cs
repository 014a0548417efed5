/*
 * Drives the plug-in's configuration methods through one ConfigRun shared by all tests. Each test
 * sends a request over run.Service and checks the JSON answer against Settings.Default and the
 * till log in run.Till. Settings a test changes stay for the tests after it. Tests that take
 * Example.Till2 offline put it back online in a finally block.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>The run of the config tests: the stand-in answers fetch_config_to_apply with its sample config.json.</summary>
    public class ConfigRun : PluginRun
    {
        /// <summary>
        /// The argument pair goes to PluginRun unchanged. The values test-login, qr and the loyalty
        /// flag asserted in ApplyServerConfig_FetchesConfigAndSavesIt are expected to come from it.
        /// </summary>
        public ConfigRun() : base(new[] { "--config", "config.json" })
        {
        }
    }

    /// <summary>
    /// xUnit builds one ConfigRun for the whole class and passes it to every instance, so the
    /// plug-in, service and till are shared between tests.
    /// </summary>
    public class ConfigTests : IClassFixture<ConfigRun>
    {
        /// <summary>
        /// pos_inn as get_config must report it: one "point of sale|INN" entry each, compared in
        /// this order.
        /// </summary>
        private static readonly string[] PosInn = { "Кухня|7701234567", "Бар|7707654321" };
        private readonly ConfigRun run;

        public ConfigTests(ConfigRun run)
        {
            this.run = run;
        }

        private JObject Request(string method, object data = null) => run.Service.Request(method, data);

        /// <summary>
        /// Builds the object from text, so json must already be a JSON literal. Key pin with json
        /// 9173355 gives {"pin":9173355}, while a string value needs its own quotes, as in the
        /// InlineData.
        /// </summary>
        private static JObject Config(string key, string json) => JObject.Parse("{\"" + key + "\":" + json + "}");

        [Fact]
        public void GetConfig_AnswersThisTillsSettings()
        {
            // Without terminal_id the answer is about the till the plug-in runs on, and its ws_url
            // must be the address the service listens on.
            var config = Request("get_config")["data"]["config"];

            Assert.Equal(PosInn, config["pos_inn"].Select(x => (string)x));
            Assert.Equal(run.Service.WebSocketUrl, (string)config["ws_url"]);
        }

        [Fact]
        public void GetConfig_OfOtherTill_AsksThatTillThroughTerminalOperation()
        {
            // With terminal_id of the second till, the config is fetched through a terminal
            // operation that the till log records.
            var config = Request("get_config", new { terminal_id = Example.Till2 })["data"]["config"];

            Assert.Equal(PosInn, config["pos_inn"].Select(x => (string)x));
            Assert.Contains(run.Till.Log.Lines, x => x.Contains("Операция GetConfig от главной кассы"));
        }

        [Theory]
        [InlineData("get_config")]
        [InlineData("set_config")]
        public void OtherTillOffline_AnswersTerminalNotAvailable(string method)
        {
            // Takes the second till offline for this test only; the fixture is shared, hence the
            // finally.
            run.Till.SetTerminalOnline(Example.Till2, false);
            try
            {
                // Both methods get the same data, config included, and either must fail with
                // TerminalNotAvailable while the till is offline.
                var answer = Request(method, new { terminal_id = Example.Till2, config = new { need_blocks = 3 } });

                Assert.False((bool)answer["success"]);
                Assert.Equal("TerminalNotAvailable", (string)answer["error_code"]);
            }
            finally
            {
                run.Till.SetTerminalOnline(Example.Till2, true);
            }
        }

        [Fact]
        public void SetConfig_ChangesSettingsAndAnswersConfig()
        {
            // booking_timeout goes in as hh:mm:ss text. It must become a 10-minute TimeSpan in
            // Settings and the same text in the answer, with nothing in not_applied.
            var data = Request("set_config", new { config = new { booking_timeout = "00:10:00", before_qr_text = "Оплата" } })["data"];

            Assert.Equal(TimeSpan.FromMinutes(10), Settings.Default.booking_timeout);
            Assert.Equal("Оплата", Settings.Default.before_qr_text);
            Assert.Equal("00:10:00", (string)data["config"]["booking_timeout"]);
            Assert.Empty(data["not_applied"]);
        }

        [Fact]
        public void SetConfig_OfOtherTill_AppliesThroughTerminalOperation()
        {
            var data = Request("set_config", new { terminal_id = Example.Till2, config = new { need_blocks = 4 } })["data"];

            Assert.Equal(4, (int)data["config"]["need_blocks"]);
            Assert.Contains(run.Till.Log.Lines, x => x.Contains("SetConfig по запросу"));
        }

        [Theory]
        [InlineData("no_such_setting", "1")]
        [InlineData("ws_url", "\"ws://127.0.0.1:1/ws\"")]
        [InlineData("need_blocks", "\"много\"")]
        public void SetConfig_KeyThatCannotBeApplied_IsListedInNotApplied(string key, string json)
        {
            // The indexer of Settings.Default throws for an unknown name, so the old value is read
            // only when the property exists. For no_such_setting it stays null and the last check
            // is skipped.
            var before = Settings.Default.Properties[key] == null ? null : Settings.Default[key];
            var config = Config(key, json);
            // A valid key beside the bad one shows a bad key does not stop the rest.
            // customer_qr_type must become qr-<key>, and only the bad key is listed.
            config["customer_qr_type"] = "qr-" + key;

            var data = Request("set_config", new { config })["data"];

            Assert.Equal(new[] { key }, data["not_applied"].Select(x => (string)x));
            Assert.Equal("qr-" + key, Settings.Default.customer_qr_type);
            if (before != null)
                Assert.Equal(before, Settings.Default[key]);
        }

        [Theory]
        [InlineData("token", "\"tok-5e3c7a\"", "tok-5e3c7a")]
        [InlineData("pin", "9173355", "9173355")]
        public void SetConfig_SecretValue_NeverReachesTheLog(string key, string json, string secret)
        {
            // pin is sent as a JSON number, yet Settings must hold it as the string, and no log
            // line may contain it.
            Request("set_config", new { config = Config(key, json) });

            Assert.Equal(secret, Settings.Default[key]);
            Assert.DoesNotContain(run.Till.Log.Lines, x => x.Contains(secret));
        }

        [Fact]
        public void ApplyServerConfig_FetchesConfigAndSavesIt()
        {
            // restart_performed is answered before the server config is fetched.
            var answer = Request("apply_server_config");

            Assert.True((bool)answer["data"]["restart_performed"]);
            // The fetch_config_to_apply request comes after the answer and the settings are saved
            // later still. Hence the wait, then polling until cloud_api_key changes, before the
            // plain asserts.
            run.Service.WaitReceived(x => (string)x["method"] == "fetch_config_to_apply");
            Steps.Eventually(() => Settings.Default.cloud_api_key == "test-login");
            Assert.True(Settings.Default.iiko_card_loyalty);
            Assert.Equal("qr", Settings.Default.customer_qr_type);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetTerminals_ListsTillsOfGroupWithMainAndOnlineState(bool till2Online)
        {
            run.Till.SetTerminalOnline(Example.Till2, till2Online);
            try
            {
                var terminals = (JArray)Request("get_terminals")["data"]["terminals"];

                // Exactly one terminal is main, and it is always online. The second till is found
                // by id, and its front version is present only while it is online, null otherwise.
                var main = terminals.Single(x => (bool)x["is_main"]);
                Assert.Equal("Касса 1 (зал)", (string)main["name"]);
                Assert.True((bool)main["online"]);
                Assert.Equal("9.2.6012.0", (string)main["iiko_front_version"]);
                var other = terminals.Single(x => (Guid)x["id"] == Example.Till2);
                Assert.Equal(till2Online, (bool)other["online"]);
                Assert.Equal(till2Online ? "9.2.6012.0" : null, (string)other["iiko_front_version"]);
            }
            finally
            {
                run.Till.SetTerminalOnline(Example.Till2, true);
            }
        }
    }
}
