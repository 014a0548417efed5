/*
 * Checks the plug-in's guest-facing requests against a service run started with --loyalty
 * loyalty.json: check-in through card loyalty or the loyalty module, the loyalty settings answer,
 * waiter calls, the customer QR screen and member registration. Before anything else, each test
 * sets the static Settings.Default values that pick its path, because all tests of the class share
 * one LoyaltyRun and see whatever earlier tests left behind. Requests go through run.Service.
 * Results are read back from run.Till, or, for the QR screen, from the lines the service prints.
 */
using System;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>The run of the guest tests: the card loyalty API stand-in knows the customers of the sample loyalty.json.</summary>
    public class LoyaltyRun : PluginRun
    {
        public LoyaltyRun() : base(new[] { "--loyalty", "loyalty.json" })
        {
        }
    }

    public class ClientTests : IClassFixture<LoyaltyRun>
    {
        // Игорь Петров of loyalty.json: card 2002 (track 2002=2612), one wallet of 1500.5, no payment share limit.
        private const string IgorPhone = "+79035550011";
        private readonly LoyaltyRun run;

        public ClientTests(LoyaltyRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// The card loyalty API of that stand-in. The API client keeps its token in static fields, so the one a
        /// run of another test class got is forgotten, as a fresh start of the till would.
        /// </summary>
        private static void UseCardLoyalty(ServiceStandIn api)
        {
            // GetProperty with NonPublic and Static finds the two private static properties, and
            // SetValue with a null target clears them. If either were renamed, GetProperty would
            // return null and the call would throw.
            foreach (var name in new[] { "_token", "_org_id" })
                typeof(IikoCardApi).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Settings.Default.iiko_card_loyalty = true;
            Settings.Default.loyalty_module_id = 0;
            // Appending api/1/ gives the base under which the service answers access_token and the
            // loyalty paths.
            Settings.Default.cloud_api_url = api.Url + "api/1/";
            // Any key works, because the service issues a token for every access_token request.
            Settings.Default.cloud_api_key = "test-login";
            Settings.Default.cloud_org_id = "3f2a1b0c-9d8e-4f7a-8b6c-5d4e3f2a1b0c";
        }

        private static void UseLoyaltyModule()
        {
            // Turns card loyalty off so that only the module with id 1001 applies.
            Settings.Default.iiko_card_loyalty = false;
            Settings.Default.loyalty_module_id = 1001;
        }

        private (JObject Answer, Guid OrderId) Checkin(string method, string type, string identifier)
        {
            // Creates a new order on every call, so a check-in never meets a client bound by an
            // earlier test.
            var order = run.Till.CreateOrder(Example.Table3, Example.Borscht);
            return (run.Service.Request(method, new { order_id = order.Id, type, identifier }), order.Id);
        }

        private string[] ClientPhones(Guid orderId)
        {
            // Single fails unless the check-in bound exactly one client.
            var clientId = run.Till.GetOrderById(orderId).CustomerIds.Single();
            return run.Till.GetClientById(clientId).Phones.ToArray();
        }

        [Theory]
        [InlineData("phone", "+7 903 555-00-11")]
        [InlineData("cardTrack", "2002=2612")]
        [InlineData("cardNumber", "2002")]
        public void Checkin_CardLoyalty_BindsGuestWithBonusBalance(string type, string identifier)
        {
            UseCardLoyalty(run.Service);

            // All three identifiers lead to the same customer. The phone matches by its digits
            // alone, and the other two match card 2002's track and number.
            var (answer, orderId) = Checkin("checkin", type, identifier);

            Assert.True((bool)answer["success"], (string)answer["description"]);
            Assert.Equal("Петров", (string)answer["data"]["client"]["surname"]);
            Assert.Equal(1500.5m, (decimal)answer["data"]["balance"]["bonus"]);
            // The service caps a wallet at the smaller of its balance and the order sum times
            // maxPaymentShare, which is 1 when unset. So 390, below the 1500.5 balance, is
            // expected to be the Borscht order's sum.
            Assert.Equal(390m, (decimal)answer["data"]["balance"]["max_to_apply"]);
            // The stored phone is the loyalty customer's own form, +79035550011, even when the
            // check-in was by card.
            Assert.Contains(IgorPhone, ClientPhones(orderId));
        }

        [Fact]
        public void LoyaltyCheckin_LoyaltyModule_BindsClientWithBonusBalance()
        {
            UseLoyaltyModule();

            var (answer, orderId) = Checkin("loyalty_checkin", "phone", "+7 900 123-45-67");

            Assert.Equal("Мария Иванова", (string)answer["data"]["client"]["name"]);
            Assert.Equal(350m, (decimal)answer["data"]["balance"]["bonus"]);
            // The client bound to the order must be Example.Maria, the one the phone finds.
            Assert.Equal(Example.Maria, run.Till.GetOrderById(orderId).CustomerIds.Single());
        }

        [Fact]
        public void Checkin_ClosedOrder_IsRefused()
        {
            UseLoyaltyModule();
            // The order is already closed before the request is sent.
            var order = run.Till.CloseNewOrder(Example.Table3, Example.Borscht);

            var answer = run.Service.Request("checkin", new { order_id = order.Id, type = "phone", identifier = "+7 900 123-45-67" });

            Assert.False((bool)answer["success"]);
            Assert.Equal("Заказ уже закрыт", (string)answer["description"]);
            // No client is bound, so the refusal comes before any binding.
            Assert.Empty(run.Till.GetOrderById(order.Id).CustomerIds);
        }

        [Theory]
        [InlineData(true, 0, "IikoCard")]
        [InlineData(false, 1001, "Бонусный клуб")]
        [InlineData(false, 0, null)]
        public void LoyaltySettings_NamesLoyaltyInUse(bool cardLoyalty, int moduleId, string name)
        {
            // The third row turns both loyalties off; then no name comes back and phone is false.
            // Phone is true exactly when a loyalty is named.
            Settings.Default.iiko_card_loyalty = cardLoyalty;
            Settings.Default.loyalty_module_id = moduleId;

            var data = run.Service.Request("loyalty_settings")["data"];

            Assert.Equal(name, (string)data["loyalty_name"]);
            Assert.Equal(name != null, (bool)data["phone"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CallWaiter_NotifiesTillWhenSwitchedOn(bool show)
        {
            Settings.Default.show_waiter_notification = show;
            // The Guid makes the text unique, because the till's messages pile up across the tests
            // of the shared run.
            var text = "Стол 3 зовёт официанта " + Guid.NewGuid().ToString("N");

            Assert.True((bool)run.Service.Request("call_waiter", new { text })["success"]);

            // The call succeeds either way; the setting only decides whether the till shows the
            // notification.
            Assert.Equal(show, run.Till.Messages.Any(x => x.Kind == TillMessageKind.Notification && x.Text == text));
        }

        [Fact]
        public void QrOnWebScreen_ShownWithSumThenHidden()
        {
            Settings.Default.qr_display_type = 2;
            // The trailing slash is trimmed so that the plug-in's paths join with a single slash.
            // The service matches /api/qr/show exactly and answers 404 to anything else.
            Settings.Default.customer_qr_url = run.Service.Url.TrimEnd('/');
            Settings.Default.customer_qr_type = "qr";
            Settings.Default.before_qr_text = "Чаевые";

            Helper.Show("https://pay.example/t/15", 1250.5m);
            // The service prints orderNumber and then sum, so this line means the plug-in sent
            // before_qr_text as orderNumber and 1250.5 as the sum.
            run.Service.WaitLine(x => x.StartsWith("qr show Чаевые 1250.5"));
            Helper.Hide();
            run.Service.WaitLine(x => x == "qr hide");
        }

        [Fact]
        public void RegisterUser_ThenGetUserInfo_ReturnsStoredMember()
        {
            Settings.Default.server = run.Service.Url;
            // RegisterUser stores the member under this restaurant_id, and GetUserInfo names
            // rest-1 itself, so both reach the same member.
            Elsavia.TipSettings = new TipSettings { restaurant_id = "rest-1" };

            var registered = Elsavia.RegisterUser("member-1", "+79001234567", "Мария", false, out var error);
            var read = Elsavia.GetUserInfo("member-1", out var readError, "rest-1");

            Assert.Null(error);
            // The service keeps msisdn exactly as sent, so this checks that the plug-in drops the
            // plus from +79001234567.
            Assert.Equal("79001234567", registered.msisdn);
            Assert.Null(readError);
            Assert.Equal("Мария", read.name);
            // The service stores role as sent, so MEMBER comes from the plug-in's registration.
            Assert.Equal("MEMBER", read.role);
        }

        [Fact]
        public void GetUserInfo_UnknownMember_GivesErrorCode()
        {
            Settings.Default.server = run.Service.Url;

            // The service answers 404 with errorCode MEMBER_NOT_FOUND. GetUserInfo returns null
            // and passes that code out through error.
            Assert.Null(Elsavia.GetUserInfo("no-such-member", out var error, "rest-1"));
            Assert.Equal("MEMBER_NOT_FOUND", error);
        }
    }
}
