/*
 * Shared helpers for the service-request tests. Example holds ids from example/restaurant.json.
 * Steps adds polling, request-and-reply by a chosen id, and order-closing helpers as extension
 * methods. TillDataFolder puts a throwaway log file into the plug-in's data folder for get_logs
 * and removes everything it created. Ask and Sent both read snapshots of ServiceStandIn.Lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>Ids of example/restaurant.json the service-request tests use.</summary>
    internal static class Example
    {
        public static readonly Guid Table1 = new Guid("eb839134-ff30-4810-b678-9f87ac35a0a0");
        public static readonly Guid Table2 = new Guid("e57a7a14-41ed-446a-ac38-979e6eea594f");
        public static readonly Guid Table3 = new Guid("844a73af-d8aa-41b9-ae34-c48a4a7c7255");
        public static readonly Guid Table4 = new Guid("46d298a7-131e-47a8-a63f-f585bf828855");
        public static readonly Guid Table10 = new Guid("7e3dcdcf-842f-4305-9f13-a570674dd0e8");
        /// <summary>
        /// An order that already sits open on Table2 in the data file; Till2 is the same id as
        /// Scene.OtherTill.
        /// </summary>
        public static readonly Guid Table2Order = new Guid("2f8c1d7e-5b43-4a96-8e0f-c71a3d92b645");
        public static readonly Guid Till2 = new Guid("8ebebd34-aad6-4b44-af6b-03e7998d30aa");
        public static readonly Guid Borscht = new Guid("588e6ee8-4a5f-48fb-8090-8de849a47b01");
        public static readonly Guid Espresso = new Guid("e6889bc5-12a2-4742-b7d5-1d8d04605572");
        public static readonly Guid Lemonade = new Guid("87ca7e31-ef4a-49f8-beb1-1b609ddcfcc6");
        public static readonly Guid Cash = new Guid("3c631e0b-9da0-45ab-a713-ce22cb8b6298");
        public static readonly Guid Maria = new Guid("aa041f1b-94a1-4508-9703-e7ddba848625");
    }

    internal static class Steps
    {
        /// <summary>
        /// Polls every 50 ms and throws TimeoutException once the deadline has passed;
        /// Scene.WaitUntil fails an assertion instead.
        /// </summary>
        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(50);
            }
        }

        /// <summary>Sends a request with the given id and returns the plug-in's next answer with that id.</summary>
        public static JObject Ask(this ServiceStandIn service, string id, string method, object data)
        {
            // Replies already logged for this id are counted first, so a repeated id returns the
            // new reply and not the first one.
            int before = Sent(service, id).Count;
            service.Send(new { method, id, data, request_id = "r-" + id, version = "1" });
            JObject reply = null;
            // The lambda assigns reply as a side effect; the loop stops on the first message after
            // the earlier ones.
            Eventually(() => (reply = Sent(service, id).Skip(before).FirstOrDefault()) != null);
            return reply;
        }

        /// <summary>The messages the plug-in sent with that id, in order.</summary>
        public static List<JObject> Sent(this ServiceStandIn service, string id)
        {
            // The Contains test is only a cheap text filter. Lines with request_id "r-<id>" also
            // pass it, so the exact match on the "id" field drops them.
            return service.Lines.Where(x => x.StartsWith("<< ") && x.Contains(id))
                .Select(x => JObject.Parse(x.Substring(3))).Where(x => (string)x["id"] == id).ToList();
        }

        /// <summary>The cashier's order on the table, paid in cash and closed.</summary>
        public static IOrder CloseNewOrder(this Till till, Guid tableId, Guid productId)
        {
            // The whole ResultSum is paid in cash, and the close must succeed. The order is then
            // read again so the caller gets it in its closed state.
            var order = till.CreateOrder(tableId, productId);
            till.AddPayment(order.Id, Example.Cash, order.ResultSum);
            Assert.True(till.CloseOrderOnPayScreen(order.Id));
            return till.GetOrderById(order.Id);
        }

        public static string[] LiveItems(this Till till, Guid orderId)
        {
            // Every live item is cast to a product item. Amount uses format "0", so 2 becomes
            // "Борщ x2".
            return till.GetOrderById(orderId).Items.Where(x => !x.Deleted)
                .Select(x => ((IOrderProductItem)x).Product.Name + " x" + x.Amount.ToString("0")).ToArray();
        }
    }

    /// <summary>
    /// A small log file in the till's data folder that get_logs packs; the folder is made when missing and
    /// everything made here is removed again.
    /// </summary>
    internal sealed class TillDataFolder : IDisposable
    {
        /// <summary>
        /// The outermost folder this object made, so Dispose can remove it: the data root if it was
        /// missing, else logs if only that was missing, else null.
        /// </summary>
        private readonly string created;

        public TillDataFolder()
        {
            var root = PluginConfigurationHelper.GetPluginConfigDirectory();
            var logs = Path.Combine(root, "logs");
            // Example: the root exists but has no logs folder, so created is the logs path, and
            // only logs is deleted later.
            created = Directory.Exists(root) ? (Directory.Exists(logs) ? null : logs) : root;
            Directory.CreateDirectory(logs);
            // A fresh Guid in the name keeps runs from overwriting or deleting each other's file.
            LogName = "tests-" + Guid.NewGuid().ToString("N") + ".log";
            LogPath = Path.Combine(logs, LogName);
            File.WriteAllText(LogPath, "cash server started\n");
        }

        public string LogName { get; }
        public string LogPath { get; }

        public void Dispose()
        {
            // The file is always deleted. A folder is deleted only if this object created it.
            File.Delete(LogPath);
            if (created != null)
                Directory.Delete(created, true);
        }
    }
}
