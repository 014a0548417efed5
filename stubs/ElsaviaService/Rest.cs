// Stand-in for the HTTP services the plug-in calls: collecting members, card loyalty (token, customer info, calculate) and the customer QR screen.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ElsaviaService
{
    public class Rest
    {
        private readonly JsonArray customers;
        private readonly object sync = new object();
        // Members by restaurant id, then by member id.
        private readonly Dictionary<string, Dictionary<string, JsonObject>> members = new Dictionary<string, Dictionary<string, JsonObject>>();
        private readonly HashSet<string> tokens = new HashSet<string>();

        public Rest(JsonArray customers)
        {
            this.customers = customers;
        }

        /// <summary>
        /// Answers one HTTP request: the status and the JSON body (null for none). One request at a time.
        /// </summary>
        public (int, JsonNode) Handle(string method, string path, string authorization, string body)
        {
            lock (sync)
                return Route(method, path, authorization, body);
        }

        private (int, JsonNode) Route(string method, string path, string authorization, string body)
        {
            string[] parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length == 4 && parts[0] == "collectings" && parts[2] == "members")
            {
                if (method == "PUT")
                    return PutMember(parts[1], parts[3], JsonNode.Parse(body));
                if (method == "GET")
                    return GetMember(parts[1], parts[3]);
            }
            if (method != "POST")
                return (404, null);
            switch (path)
            {
                case "/api/1/access_token":
                    return NewToken();
                case "/api/1/loyalty/iiko/customer/info":
                    if (!Authorized(authorization))
                        return (401, new JsonObject { ["message"] = "unauthorized" });
                    return CustomerInfo(JsonNode.Parse(body));
                case "/api/1/loyalty/iiko/calculate":
                    if (!Authorized(authorization))
                        return (401, new JsonObject { ["message"] = "unauthorized" });
                    return Calculate(JsonNode.Parse(body));
                case "/api/qr/show":
                    return QrShow(JsonNode.Parse(body));
                case "/api/qr/hide":
                    Program.Out("qr hide");
                    return (200, null);
                default:
                    return (404, null);
            }
        }

        private (int, JsonNode) PutMember(string restaurantId, string memberId, JsonNode body)
        {
            var member = new JsonObject
            {
                ["extId"] = memberId,
                ["msisdn"] = (string)body["msisdn"],
                ["name"] = (string)body["name"],
                ["pageTitle"] = (string)body["pageTitle"],
                ["pageDescription"] = (string)body["pageDescription"],
                ["role"] = (string)body["role"]
            };
            if (!members.TryGetValue(restaurantId, out var restaurant))
            {
                restaurant = new Dictionary<string, JsonObject>();
                members[restaurantId] = restaurant;
            }
            restaurant[memberId] = member;
            return (200, member.DeepClone());
        }

        private (int, JsonNode) GetMember(string restaurantId, string memberId)
        {
            if (members.TryGetValue(restaurantId, out var restaurant) && restaurant.TryGetValue(memberId, out var member))
                return (200, member.DeepClone());
            return (404, new JsonObject { ["errorCode"] = "MEMBER_NOT_FOUND" });
        }

        private (int, JsonNode) NewToken()
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens.Add(token);
            return (200, new JsonObject { ["token"] = token });
        }

        private bool Authorized(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer "))
                return false;
            return tokens.Contains(authorization.Substring("Bearer ".Length).Trim());
        }

        private (int, JsonNode) CustomerInfo(JsonNode body)
        {
            string phone = (string)body["phone"];
            string cardTrack = (string)body["cardTrack"];
            string cardNumber = (string)body["cardNumber"];
            JsonNode customer = customers.FirstOrDefault(c =>
                (phone != null && SamePhone(phone, (string)c["phone"]))
                || (cardTrack != null && Cards(c).Any(card => (string)card["track"] == cardTrack))
                || (cardNumber != null && Cards(c).Any(card => (string)card["number"] == cardNumber)));
            if (customer == null)
                return (400, new JsonObject { ["message"] = "customer not found" });

            var wallets = new JsonArray();
            foreach (JsonNode wallet in Wallets(customer))
            {
                wallets.Add(new JsonObject
                {
                    ["id"] = (string)wallet["id"],
                    ["name"] = (string)wallet["name"],
                    ["type"] = (int?)wallet["type"] ?? 0,
                    ["balance"] = (decimal?)wallet["balance"] ?? 0
                });
            }
            return (200, new JsonObject
            {
                ["id"] = (string)customer["id"],
                ["name"] = (string)customer["name"],
                ["surname"] = (string)customer["surname"],
                ["phone"] = (string)customer["phone"],
                ["birthday"] = (string)customer["birthday"],
                ["walletBalances"] = wallets
            });
        }

        /// <summary>
        /// For each wallet of the order's customer: how much of the order it may pay, limited by its balance
        /// and by the customer's maxPaymentShare of the order sum.
        /// </summary>
        private (int, JsonNode) Calculate(JsonNode body)
        {
            JsonNode order = body["order"];
            string customerId = (string)order["customer"]?["id"];
            string phone = (string)order["phone"];
            JsonNode customer = customers.FirstOrDefault(c =>
                (customerId != null && (string)c["id"] == customerId) || (customerId == null && phone != null && SamePhone(phone, (string)c["phone"])));
            if (customer == null)
                return (400, new JsonObject { ["message"] = "customer not found" });

            decimal sum = 0;
            foreach (JsonNode item in order["items"]?.AsArray() ?? new JsonArray())
            {
                sum += ((decimal?)item["price"] ?? 0) * ((decimal?)item["amount"] ?? 0);
                foreach (JsonNode modifier in item["modifiers"]?.AsArray() ?? new JsonArray())
                    sum += ((decimal?)modifier["price"] ?? 0) * ((decimal?)modifier["amount"] ?? 0);
            }
            decimal share = (decimal?)customer["maxPaymentShare"] ?? 1;

            var walletInfos = new JsonArray();
            foreach (JsonNode wallet in Wallets(customer))
            {
                walletInfos.Add(new JsonObject
                {
                    ["id"] = (string)wallet["id"],
                    ["maxSum"] = Math.Min((decimal?)wallet["balance"] ?? 0, sum * share),
                    ["canHoldMoney"] = false
                });
            }
            return (200, new JsonObject
            {
                ["availablePayments"] = new JsonArray(new JsonObject { ["walletInfos"] = walletInfos })
            });
        }

        private static (int, JsonNode) QrShow(JsonNode body)
        {
            JsonNode data = body["data"];
            string qr = (string)data["qr"] ?? "";
            int comma = qr.IndexOf(',');
            int bytes = Convert.FromBase64String(qr.Substring(comma + 1)).Length;
            Program.Out("qr show " + (string)data["orderNumber"] + " " + data["sum"]?.ToJsonString() + " (" + bytes + " bytes gif)");
            return (200, null);
        }

        private static IEnumerable<JsonNode> Cards(JsonNode customer) => customer["cards"]?.AsArray() ?? new JsonArray();

        private static IEnumerable<JsonNode> Wallets(JsonNode customer) => customer["wallets"]?.AsArray() ?? new JsonArray();

        /// <summary>
        /// Phones match when their digits do, so "+7 916 123-45-67" finds "79161234567".
        /// </summary>
        private static bool SamePhone(string a, string b)
        {
            string digitsA = new string(a.Where(char.IsDigit).ToArray());
            string digitsB = new string((b ?? "").Where(char.IsDigit).ToArray());
            return digitsA.Length > 0 && digitsA == digitsB;
        }
    }
}
