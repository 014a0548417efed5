/*
 * Tests the plug-in's helper rules by calling them directly, without the service: split planning,
 * order links, pending link records, resubscription to till notifications, and small helpers for
 * errors, INNs and phones. Inputs are short text. Requested turns "a=1.5,b=1" into CreateItem
 * lists, and Links turns "c>b" into parent links. Id pads a letter to a Guid and Name turns it
 * back, so expected results read as the same letters. PluginContext.Log,
 * TallaRel.OrderExternalData and Settings.Default.pos_inn are static and shared, and the pos_inn
 * test restores what it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>The rules the till-side work rests on: split plans and links, pending links, resubscription, error and data helpers.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            // Sets a TillLog only while PluginContext.Log is null, keeping any log set earlier in
            // the process.
            PluginContext.Log = PluginContext.Log ?? new TillLog();
        }

        // ---- SplitPaymentHelper: order lines a (amount 3) and b (amount 1); c and d are on no line

        private static readonly List<SplitOrderItem> Lines = new List<SplitOrderItem>
        {
            new SplitOrderItem { Id = Id("a"), Amount = 3 },
            new SplitOrderItem { Id = Id("b"), Amount = 1 },
        };

        /// <summary>
        /// a=1.5 is under a's 3, so 1.5 is split off. b=1,a=3 moves both whole, in line order. a=5
        /// is capped at 3 and moved whole. Negative, zero and unknown ids give no step. For a
        /// repeated id only the first, a=1, counts.
        /// </summary>
        [Theory]
        [InlineData("a=1.5", "a Split 1.5")]
        [InlineData("b=1,a=3", "a MoveWhole 3;b MoveWhole 1")]
        [InlineData("a=5", "a MoveWhole 3")]
        [InlineData("a=-1,b=0,c=1", "")]
        [InlineData("a=1,a=2", "a Split 1")]
        public void TransferPlan_SplitsPartlyPaidLines_AndMovesWholeOnes(string requested, string plan)
        {
            var steps = SplitPaymentHelper.BuildTransferPlan(Lines, Requested(requested));

            // The invariant culture keeps the dot in 1.5. Each step's ItemAmount must be its
            // line's full amount.
            Assert.Equal(plan, string.Join(";", steps.Select(s => $"{Name(s.Id)} {s.Action} {s.Quantity.ToString(CultureInfo.InvariantCulture)}")));
            Assert.All(steps, s => Assert.Equal(Lines.First(l => l.Id == s.Id).Amount, s.ItemAmount));
        }

        /// <summary>
        /// a=3 alone leaves b, and a=2,b=1 leaves one of a, so both need a transfer. a=5,b=1 covers
        /// every line. c=1, on no line, and an empty request need none.
        /// </summary>
        [Theory]
        [InlineData("a=3,b=1", false)]
        [InlineData("a=5,b=1", false)]
        [InlineData("a=3", true)]
        [InlineData("a=2,b=1", true)]
        [InlineData("c=1", false)]
        [InlineData("", false)]
        public void Transfer_IsRequired_OnlyWhenPartOfTheOrderStaysUnpaid(string requested, bool required)
        {
            Assert.Equal(required, SplitPaymentHelper.IsTransferRequired(Lines, Requested(requested)));
        }

        /// <summary>
        /// c asked twice is reported missing once, and a=4 exceeds a's 3. Zero quantities, even for
        /// d on no line, are neither missing nor exceeded.
        /// </summary>
        [Theory]
        [InlineData("a=4,b=1,c=1,c=2", "c", "a")]
        [InlineData("a=3,b=0,d=0", "", "")]
        public void MissingAndExceededItems_AreReportedOnceEach(string requested, string missing, string exceeded)
        {
            Assert.Equal(missing, Names(SplitPaymentHelper.FindMissingItemIds(Lines.Select(l => l.Id), Requested(requested))));
            Assert.Equal(exceeded, Names(SplitPaymentHelper.FindExceededItemIds(Lines, Requested(requested))));
        }

        // ---- ExternalDataHelper: links between split orders ("c>b": c's parent is b)

        [Theory]
        [InlineData("c>b,b>a", "", "c", "a")]
        [InlineData("", "", "c", "c")]
        [InlineData("c>b", "", "c", "b")]
        [InlineData("c>b", "b>a", "c", "a")]
        [InlineData("a>b,b>a", "", "a", null)]
        [InlineData("c>b", "b>c", "c", null)]
        public void RootOrder_IsFoundUpTheParentLinks_AndNoneOnACycle(string cached, string loaded, string start, string root)
        {
            // Links read "child>parent", and the walk follows MainOrderId through the cached map
            // and the loader. c>b,b>a gives a, no link gives c itself, and a cached c>b with a
            // loaded b>a gives a. The loops a>b,b>a and c>b,b>c give null.
            var parents = Links(loaded);
            var found = ExternalDataHelper.GetRootOrder(Id(start), Links(cached), id => parents.TryGetValue(id, out var data) ? data : null);

            Assert.Equal(root == null ? (Guid?)null : Id(root), found);
        }

        [Fact]
        public void SplitChildren_AreFoundByForwardAndBackLinks_AndAChildSplitAgainByItsParts()
        {
            Guid parent = Guid.NewGuid(), forward = Guid.NewGuid(), back = Guid.NewGuid(), moved = Guid.NewGuid(), split = Guid.NewGuid(), part = Guid.NewGuid();
            // The static cache is shared, so fresh Guids keep these entries apart from any others.
            var cache = TallaRel.OrderExternalData;
            cache[parent] = new ExternalData { SplittedOrdersIds = { forward } };
            cache[back] = new ExternalData { MainOrderId = parent, SplitByCashRegisters = true };
            cache[moved] = new ExternalData { MainOrderId = parent };
            cache[split] = new ExternalData { MainOrderId = parent, SplittedOrdersIds = { part } };
            var error = new InvalidOperationException("оплата не прошла");

            // forward is named only in parent's SplittedOrdersIds. back names parent through
            // MainOrderId with SplitByCashRegisters. moved and split lack that flag, so only
            // forward and back are found, forward first.
            Assert.Equal(new[] { forward, back }, ExternalDataHelper.FindSplitChildOrderIds(parent));
            // For parent, the back-linked back and moved are returned, and for split its part
            // instead of split itself. Called on forward, which has no cache entry, the given
            // error is rethrown as the same object.
            Assert.Equal(new[] { back, moved, part }.OrderBy(x => x), ExternalDataHelper.HandleSplittedOrders(parent, null, error).OrderBy(x => x));
            Assert.Same(error, Assert.Throws<InvalidOperationException>(() => ExternalDataHelper.HandleSplittedOrders(forward, null, error)));
        }

        // ---- PendingExternalDataStore

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Merge_KeepsTheLinksOfBoth_AndTheOrdersOwnParentFirst(bool orderHasParent)
        {
            Guid own = Guid.NewGuid(), pendingParent = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

            var merged = PendingExternalDataStore.Merge(
                new ExternalData { MainOrderId = orderHasParent ? own : Guid.Empty, SplittedOrdersIds = { a, b }, ChildOrders = { a } },
                new ExternalData { MainOrderId = pendingParent, SplitByCashRegisters = true, SplittedOrdersIds = { b, c }, ChildOrders = { c } });

            // The order's own MainOrderId wins unless it is Guid.Empty, and SplitByCashRegisters
            // is true if either side is. Lists are joined in order without repeats: a,b with b,c
            // gives a,b,c.
            Assert.Equal(orderHasParent ? own : pendingParent, merged.MainOrderId);
            Assert.True(merged.SplitByCashRegisters);
            Assert.Equal(new[] { a, b, c }, merged.SplittedOrdersIds);
            Assert.Equal(new[] { a, c }, merged.ChildOrders);
        }

        [Theory]
        [InlineData(true, true, 100, PendingRestoreAction.Write)]
        [InlineData(true, false, 1, PendingRestoreAction.Keep)]
        [InlineData(false, false, 48, PendingRestoreAction.Keep)]
        [InlineData(true, false, 49, PendingRestoreAction.Remove)]
        [InlineData(false, false, 49, PendingRestoreAction.Remove)]
        public void PendingLink_IsWrittenIntoAWritableOrder_AndDroppedOnlyAfterItsLifetime(bool found, bool writable, int ageHours, PendingRestoreAction action)
        {
            // Lifetime 2 days, 48 hours. A found writable order gets the record at any age, and a
            // found unwritable one keeps it at 1 hour. A missing order keeps it at exactly 48. At
            // 49 it is removed either way.
            Assert.Equal(action, PendingExternalDataStore.GetRestoreAction(found, writable, TimeSpan.FromHours(ageHours), TimeSpan.FromDays(2)));
        }

        [Fact]
        public void Store_KeepsTheLastRecordPerOrderOnDisk_AndDeletesTheFileWhenEmpty()
        {
            var path = Path.Combine(Path.GetTempPath(), "pending-" + Guid.NewGuid() + ".json");
            var store = new PendingExternalDataStore(path);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), parent = Guid.NewGuid();

            // first is saved twice, and second saved then removed. A new store on the same path
            // must read back only first's latest record, so the records are on disk.
            store.Save(first, new ExternalData { ChildOrders = { second } }, DateTime.Now);
            store.Save(second, new ExternalData(), DateTime.Now);
            store.Save(first, new ExternalData { MainOrderId = parent }, DateTime.Now);
            store.Remove(second);

            var saved = Assert.Single(new PendingExternalDataStore(path).GetAll());
            Assert.Equal(first, saved.OrderId);
            Assert.Equal(parent, saved.Data.MainOrderId);
            Assert.Empty(saved.Data.ChildOrders);
            store.Remove(first);
            // Removing the last record deletes the file, and no file with .tmp appended is left.
            Assert.False(File.Exists(path));
            Assert.False(File.Exists(path + ".tmp"));
        }

        // ---- NotificationResubscriber, on a stream of an in-memory till

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void Subscription_AfterASourceError_IsRenewedAndRereads_UnlessThePlugInIsDisposed(bool disposed, int expected)
        {
            // The registrations collected here are disposed further down to end the subscription.
            var till = new Till(new TillData());
            var registrations = new List<IDisposable>();
            int sessions = 0, rereads = 0;
            // The second lambda says whether the plug-in is disposed; the third, given a message
            // and an error, does nothing here.
            new NotificationResubscriber(registrations.Add, () => disposed, (message, error) => { })
                .Subscribe("CafeSessionChanged", till.CafeSessionChanged, session => sessions++, () => rereads++);

            // The stream's next notification fails. Unless disposed returns true, the resubscriber
            // must subscribe again and call the reread callback.
            till.FailNotifications(TillStream.CafeSessionChanged, new InvalidOperationException("обрыв"));
            till.CloseCafeSession();
            registrations.ForEach(r => r.Dispose());
            till.OpenCafeSession();

            // Not disposed gives one session notification and one reread; disposed gives neither.
            Assert.Equal(expected, sessions);
            Assert.Equal(expected, rereads);
        }

        // ---- Helper, InnHelper, PhoneHelper, ErrorLog

        [Theory]
        [InlineData("Касса ЗАНЯТА другой операцией", false, true)]
        [InlineData("Device is busy", true, true)]
        [InlineData("COM3 in use", false, true)]
        [InlineData("Нет бумаги", true, false)]
        [InlineData(null, false, false)]
        public void CashRegisterBusy_IsReadFromTheDetailsOfAPaymentFailure(string details, bool wrapped, bool busy)
        {
            // Only the details decide. The three busy texts differ in language and case, and a
            // failure wrapped as the inner exception is read too.
            Exception error = new PaymentActionFailedException("Ошибка кассы", details);
            if (wrapped)
                error = new InvalidOperationException("Оплата не прошла", error);

            Assert.Equal(busy, Helper.IsCashRegisterBusy(error));
        }

        [Theory]
        [InlineData(" Ошибка ", null, " нет связи ", "Ошибка нет связи")]
        [InlineData("", null, "нет связи", "нет связи")]
        [InlineData(" ", null, null, null)]
        [InlineData("Ошибка", PaymentActionFailedExceptionReason.CashRegisterError, "нет бумаги", "Ошибка Reason: CashRegisterError. Details: нет бумаги")]
        [InlineData(null, PaymentActionFailedExceptionReason.Other, " ", "Reason: Other.")]
        public void PaymentFailureMessage_JoinsTheNonBlankParts(string message, PaymentActionFailedExceptionReason? reason, string details, string expected)
        {
            // Parts are trimmed and blank ones left out, and all blank gives null. Without a
            // reason the details are appended bare. With one they follow Reason: X. as Details: Y.
            Assert.Equal(expected, Helper.FormatPaymentActionFailedMessage(message, reason, details));
        }

        [Theory]
        [InlineData(" кухня ", "7701234567", true)]
        [InlineData("Бар", "7707654321", true)]
        [InlineData("Без ИНН", null, false)]
        [InlineData(null, null, false)]
        public void Inn_OfAPointOfSale_IsFoundByItsNameInPosInn(string pointOfSale, string inn, bool exists)
        {
            // The entries are saved, replaced and restored in finally. " кухня " is trimmed and
            // matched case-insensitively to the first Кухня entry, not to the later кухня. An
            // entry without "|INN" matches nothing.
            var saved = Settings.Default.pos_inn.Cast<string>().ToArray();
            Settings.Default.pos_inn.Clear();
            Settings.Default.pos_inn.AddRange(new[] { "Без ИНН", "Кухня|7701234567", "Бар|7707654321", "кухня|7700000000" });
            try
            {
                Assert.Equal(inn, InnHelper.GetInn(pointOfSale));
                // InnExists must accept a found INN padded with spaces and reject 1234567890,
                // which no entry holds.
                Assert.Equal(exists, InnHelper.InnExists(inn == null ? "1234567890" : " " + inn + " "));
            }
            finally
            {
                Settings.Default.pos_inn.Clear();
                Settings.Default.pos_inn.AddRange(saved);
            }
        }

        [Theory]
        [InlineData("+7 (900) 123-45-67", "79001234567")]
        [InlineData("8 900 123 45 67", "79001234567")]
        [InlineData("900 123-45-67", "79001234567")]
        [InlineData("79001234567", "79001234567")]
        [InlineData("+1 (212) 555-0100", "12125550100")]
        [InlineData(null, "")]
        public void Phone_IsNormalizedToItsDigitsWithSeven(string phone, string normalized)
        {
            // Keeps the digits. A leading 8 becomes 7, a ten-digit number gets 7 in front, and a
            // code such as 1 stays. null gives an empty string.
            Assert.Equal(normalized, PhoneHelper.Normalize(phone));
        }

        /// <summary>
        /// Handled only when every layer is an expected kind. In-use, cancelled and modified pass.
        /// NotAvailableException around a NullReferenceException, or InvalidOperationException
        /// around a constraint violation, do not.
        /// </summary>
        [Theory]
        [InlineData(typeof(EntityAlreadyInUseException), null, true)]
        [InlineData(typeof(System.Threading.Tasks.TaskCanceledException), null, true)]
        [InlineData(typeof(OperationCanceledException), typeof(EntityModifiedException), true)]
        [InlineData(typeof(NotAvailableException), typeof(NullReferenceException), false)]
        [InlineData(typeof(InvalidOperationException), typeof(ConstraintViolationException), false)]
        public void Error_IsHandledOnlyWhenEveryLayerIsAnExpectedOne(Type outer, Type inner, bool handled)
        {
            // Uses the (string) constructor, or (string, Exception) with the inner built the same
            // way.
            var error = inner == null
                ? (Exception)Activator.CreateInstance(outer, "ошибка")
                : (Exception)Activator.CreateInstance(outer, "ошибка", Activator.CreateInstance(inner, "причина"));

            Assert.Equal(handled, ErrorLog.IsHandled(error));
        }

        /// <summary>
        /// Pads the name with zeros to 32 hex digits, so names must use hex letters; Name trims the
        /// zeros back off.
        /// </summary>
        private static Guid Id(string name) => new Guid(name.PadLeft(32, '0'));

        private static string Name(Guid id) => id.ToString("N").TrimStart('0');

        private static string Names(IEnumerable<Guid> ids) => string.Join(",", ids.Select(Name));

        /// <summary>
        /// Comma-separated "id=quantity" pairs with invariant-culture decimals; empty entries are
        /// dropped, so "" gives an empty list.
        /// </summary>
        private static List<CreateItem> Requested(string items) => items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('='))
            .Select(x => new CreateItem { id = Id(x[0]), quantity = decimal.Parse(x[1], CultureInfo.InvariantCulture) })
            .ToList();

        /// <summary>
        /// Maps each child to data whose MainOrderId is its parent; a child listed twice makes
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<Guid, ExternalData> Links(string links) => links.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('>'))
            .ToDictionary(x => Id(x[0]), x => new ExternalData { MainOrderId = Id(x[1]) });
    }
}
