// The example till: does the till's part around the plug-in (stand-in data, the plug-in's start and unload) and lets a
// person act as the cashier on the console.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.InMemory;

namespace ExampleTill
{
    /// <summary>
    /// Console host that loads the till data, opens the plug-in and turns typed commands into till
    /// calls until quit or end of input.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Set once at the start of Main, before the timer or any command reads it.
        /// </summary>
        private static Till till;

        private static void Main()
        {
            // restaurant.json is looked up beside the executable, not in the current directory.
            till = Till.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json"));
            // The till's own data folder, where it keeps its logs; get_logs packs it.
            var tillFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer");
            // The logs folder must exist before the StreamWriter below opens front.log in it.
            Directory.CreateDirectory(Path.Combine(tillFolder, "logs"));
            // The file is opened for appending, so earlier runs stay in it. AutoFlush writes each
            // line at once.
            till.Log.Echo = new StreamWriter(Path.Combine(tillFolder, "logs", "front.log"), true) { AutoFlush = true };
            // Each popup blocks on one console line. Only "y", in any case and with spaces
            // trimmed, counts as OK, and end of input counts as cancel.
            till.ViewManager.Handler = popup =>
            {
                Console.WriteLine($"[{popup.Title}] {popup.Message}");
                Console.Write($"  y = {popup.OkText}, n = {popup.CancelText}: ");
                return Console.ReadLine()?.Trim().ToLowerInvariant() == "y";
            };
            // Install runs after Echo and Handler are set, so both are in place for whatever it
            // does.
            till.Install();
            Console.WriteLine("Till log: " + Path.Combine(tillFolder, "logs", "front.log"));

            // The timer fires at once and then every 300 ms. The nested usings dispose the plug-in
            // first and the timer after it.
            using (new Timer(_ => PrintNewMessages(), null, 0, 300))
            using (new Brarovo.Front.Api.TallaRel.TallaRel())
            {
                Console.WriteLine("Plug-in loaded. Commands: orders | close N | return N | refund-cheque N | session open|close | quit");
                string line;
                // The loop stops on "quit", with surrounding spaces ignored, or when ReadLine
                // returns null.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        // Example: "close   12" gives ["close", "12"], and a blank line gives an
                        // empty array.
                        Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    catch (Exception ex)
                    {
                        // A failed command, such as a bad number or an unknown order, is printed
                        // and the loop goes on.
                        Console.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            // One last pass prints messages that arrived while the plug-in unloaded.
            PrintNewMessages();
        }

        private static void Run(string[] words)
        {
            if (words.Length == 0)
                return;
            switch (words[0])
            {
                case "orders":
                    foreach (var order in till.GetOrders().OrderBy(x => x.Number))
                        Console.WriteLine($"{order.Number}: {order.Status}, table {string.Join(",", order.Tables.Select(x => x.Number))}, sum {order.ResultSum}, "
                                          + $"paid {string.Join(", ", order.Payments.Select(x => $"{x.Type.Name} {x.Sum} {x.Status}"))}, cheques {order.FiscalChequeNumbers.Count}");
                    break;
                case "close":
                    // What is still owed is paid in cash, then the order is closed on the pay screen.
                    var toClose = FindOrder(words);
                    // Example: ResultSum 1500 with payments of 1000 leaves 500, added as one cash
                    // payment.
                    var owed = toClose.ResultSum - toClose.Payments.Sum(x => x.Sum);
                    if (owed > 0)
                        till.AddPayment(toClose.Id, till.GetPaymentTypes().First(x => x.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash).Id, owed);
                    Console.WriteLine(till.CloseOrderOnPayScreen(toClose.Id) ? "Closed." : "Not closed.");
                    // The main screen is shown whether or not the order closed.
                    till.ShowMainScreen();
                    break;
                case "return":
                    Console.WriteLine(till.ReturnOrderPayments(FindOrder(words).Id) ? "Payments returned." : "Return cancelled.");
                    break;
                case "refund-cheque":
                    Console.WriteLine(till.PrintRefundCheque(FindOrder(words).Id) ? "Refund cheque printed." : "Refund cheque cancelled.");
                    break;
                case "session":
                    // Any second word other than "close", or none at all, opens the session.
                    if (words.ElementAtOrDefault(1) == "close")
                        till.CloseCafeSession();
                    else
                        till.OpenCafeSession();
                    Console.WriteLine($"Cash session {till.CafeSession.Number}: {(till.CafeSession.CloseTime == null ? "open" : "closed")}");
                    break;
                default:
                    Console.WriteLine("Commands: orders | close N | return N | refund-cheque N | session open|close | quit");
                    break;
            }
        }

        private static IOrder FindOrder(string[] words)
        {
            // A missing word throws ArgumentException, and a non-number throws FormatException.
            var number = int.Parse(words.ElementAtOrDefault(1) ?? throw new ArgumentException("order number?"));
            // First throws when no order has this number.
            return till.GetOrders().First(x => x.Number == number);
        }

        /// <summary>
        /// The count of till.Messages already printed. It is advanced only under the lock below.
        /// </summary>
        private static int printed;

        /// <summary>The till's screen messages, as they come, from the plug-in and from the till.</summary>
        private static void PrintNewMessages()
        {
            // The timer thread and the final call in Main both run this. The lock keeps them from
            // printing a message twice.
            lock (till.ViewManager)
            {
                var messages = till.Messages;
                for (; printed < messages.Count; printed++)
                    Console.WriteLine("TILL " + messages[printed]);
            }
        }
    }
}
