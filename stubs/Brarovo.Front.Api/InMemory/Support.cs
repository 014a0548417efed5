// Stand-in for the till program's API: the in-memory till's log, popups, messages, notification streams and edit sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemory
{
    /// <summary>The till's log: keeps every line in memory and can echo it to a writer (e.g. the console).</summary>
    public sealed class TillLog : ILog
    {
        private readonly List<string> lines = new List<string>();

        public TextWriter Echo { get; set; }

        public IReadOnlyList<string> Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public void Info(string message) => Write("INFO ", message);
        public void Warn(string message) => Write("WARN ", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            lock (lines)
            {
                lines.Add(line);
                Echo?.WriteLine(line);
            }
        }
    }

    public enum TillMessageKind { Error, Warning, Notification }

    /// <summary>A message the till showed on its screen (AddErrorMessage and the like).</summary>
    public sealed class TillMessage
    {
        public TillMessageKind Kind { get; internal set; }
        public string Text { get; internal set; }
        public string Source { get; internal set; }
        public TimeSpan? Duration { get; internal set; }
        public DateTime Time { get; internal set; }
        public override string ToString() => $"{Kind} [{Source}] {Text}";
    }

    /// <summary>A popup the till showed through its view manager, with the answer it got.</summary>
    public sealed class TillPopup
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string OkText { get; internal set; }
        /// <summary>Null for an OK-only popup.</summary>
        public string CancelText { get; internal set; }
        /// <summary>True for OK, false for Cancel; an OK-only popup is always true.</summary>
        public bool Answer { get; internal set; }
        public override string ToString() => $"[{Title}] {Message}";
    }

    /// <summary>A fiscal cheque the till's cash register printed.</summary>
    public sealed class TillCheque
    {
        public Guid OrderId { get; internal set; }
        public string Number { get; internal set; }
        public bool IsRefund { get; internal set; }
        public decimal Sum { get; internal set; }
        public string CashRegister { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    /// <summary>
    /// The till's popups. Handler answers them (a test, or the example asking on its console); without a handler an
    /// OK/Cancel popup is answered Cancel. Every popup is recorded in Popups.
    /// </summary>
    public sealed class TillViewManager : IViewManager
    {
        private readonly ILog log;
        private readonly List<TillPopup> popups = new List<TillPopup>();

        internal TillViewManager(ILog log) { this.log = log; }

        public Func<TillPopup, bool> Handler { get; set; }

        public IReadOnlyList<TillPopup> Popups
        {
            get { lock (popups) return popups.ToArray(); }
        }

        public bool ShowOkCancelPopup(string title, string message, string okText, string cancelText)
        {
            return Show(new TillPopup { Title = title, Message = message, OkText = okText, CancelText = cancelText });
        }

        public void ShowOkPopup(string title, string message)
        {
            Show(new TillPopup { Title = title, Message = message, OkText = "OK" });
        }

        private bool Show(TillPopup popup)
        {
            lock (popups) popups.Add(popup);
            log.Info($"Till: popup \"{popup.Title}\": {popup.Message}");
            var answer = Handler?.Invoke(popup) ?? false;
            popup.Answer = popup.CancelText == null || answer;
            log.Info($"Till: popup \"{popup.Title}\" answered {(popup.Answer ? popup.OkText : popup.CancelText)}");
            return popup.Answer;
        }
    }

    /// <summary>
    /// A tiny subject. An observer whose OnNext throws is dropped and gets OnError, which is what the real till's
    /// notification streams do; Fail ends the current subscriptions with an error, later ones work again.
    /// </summary>
    internal sealed class Subject<T> : IObservable<T>
    {
        private readonly ILog log;
        private readonly string name;
        private readonly object gate = new object();
        private IObserver<T>[] observers = new IObserver<T>[0];

        public Subject(string name, ILog log)
        {
            this.name = name;
            this.log = log;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));
            lock (gate) observers = observers.With(observer);
            return new Disposable(() => Remove(observer));
        }

        private bool Remove(IObserver<T> observer)
        {
            lock (gate)
            {
                if (!observers.Contains(observer)) return false;
                observers = observers.Without(observer);
                return true;
            }
        }

        public void OnNext(T value)
        {
            foreach (var observer in observers)
            {
                try
                {
                    observer.OnNext(value);
                }
                catch (Exception ex)
                {
                    log.Error($"Till: a subscriber of {name} failed, its subscription is ended", ex);
                    Fail(observer, ex);
                }
            }
        }

        public void Fail(Exception error)
        {
            foreach (var observer in observers)
                Fail(observer, error);
        }

        private void Fail(IObserver<T> observer, Exception error)
        {
            if (!Remove(observer)) return;
            try
            {
                observer.OnError(error);
            }
            catch (Exception ex)
            {
                log.Error($"Till: OnError of a subscriber of {name} failed", ex);
            }
        }
    }

    internal sealed class Disposable : IDisposable
    {
        private Action action;
        public Disposable(Action action) { this.action = action; }
        public void Dispose() => System.Threading.Interlocked.Exchange(ref action, null)?.Invoke();
    }

    internal sealed class ReserveStub : INewReserveStub
    {
        public Guid Id;
        public DateTime EstimatedStartTime;
        public string Comment;
        public IClient Client;
        public List<ITable> Tables;
        public int GuestsCount;
        public TimeSpan Duration = TimeSpan.FromHours(2);
    }

    internal sealed class GuestStub : INewOrderGuestStub
    {
        public string Name;
    }

    internal sealed class OrderStub : INewOrderStub
    {
        public List<ITable> Tables;
        public readonly List<GuestStub> Guests = new List<GuestStub>();
        public readonly List<(decimal Amount, IProduct Product, GuestStub Guest)> Items = new List<(decimal, IProduct, GuestStub)>();
    }

    /// <summary>Records new banquets and orders; nothing reaches the till before SubmitChanges.</summary>
    internal sealed class EditSession : IEditSession
    {
        public readonly List<ReserveStub> Reserves = new List<ReserveStub>();
        public readonly List<OrderStub> Orders = new List<OrderStub>();
        public bool Submitted;

        public INewReserveStub CreateBanquet(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, Guid? reserveId = null)
        {
            var stub = new ReserveStub
            {
                Id = reserveId ?? Guid.Empty,
                EstimatedStartTime = estimatedStartTime,
                Comment = comment,
                Client = client,
                Tables = (tables ?? Enumerable.Empty<ITable>()).ToList(),
            };
            Reserves.Add(stub);
            return stub;
        }

        public void ChangeReserveComment(string comment, INewReserveStub reserve) => Own(reserve).Comment = comment;
        public void ChangeReserveGuestsCount(int guestsCount, INewReserveStub reserve) => Own(reserve).GuestsCount = guestsCount;
        public void ChangeReserveDuration(TimeSpan duration, INewReserveStub reserve) => Own(reserve).Duration = duration;

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables)
        {
            var stub = new OrderStub { Tables = (tables ?? Enumerable.Empty<ITable>()).ToList() };
            Orders.Add(stub);
            return stub;
        }

        public INewOrderGuestStub AddOrderGuest(string name, INewOrderStub order)
        {
            var guest = new GuestStub { Name = name };
            Own(order).Guests.Add(guest);
            return guest;
        }

        public void AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, INewOrderGuestStub guest)
        {
            var stub = Own(order);
            var guestStub = (GuestStub)guest;
            if (guestStub != null && !stub.Guests.Contains(guestStub))
                throw new ArgumentException("The guest does not belong to this order.", nameof(guest));
            stub.Items.Add((amount, product ?? throw new ArgumentNullException(nameof(product)), guestStub));
        }

        private ReserveStub Own(INewReserveStub stub) =>
            stub is ReserveStub r && Reserves.Contains(r) ? r : throw new ArgumentException("The reserve does not belong to this edit session.");

        private OrderStub Own(INewOrderStub stub) =>
            stub is OrderStub o && Orders.Contains(o) ? o : throw new ArgumentException("The order does not belong to this edit session.");
    }

    internal sealed class SubmitResult : IEntitiesSubmitResult
    {
        public readonly Dictionary<object, object> Created = new Dictionary<object, object>();

        public TEntity Get<TEntity>(IEntityStub<TEntity> stub) =>
            stub != null && Created.TryGetValue(stub, out var entity)
                ? (TEntity)entity
                : throw new Exceptions.EntityNotFoundException("The stub was not submitted in this edit session.");
    }
}
