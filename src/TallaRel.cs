using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// The plug-in as the till loads it: the till creates it on start and disposes it on unload. The state the
    /// rest of the plug-in reads is static, so helpers reach it without an instance.
    /// </summary>
    public sealed class TallaRel : IDisposable
    {
        /// <summary>The plug-in's payment type (processed by ELSAVIAPaymentProcessor); null when the till has none.</summary>
        public static IPaymentType PaymentType;
        public static ITerminalsGroup terminalGroup;
        /// <summary>Tables of the sections of this till's terminal group.</summary>
        public static HashSet<Guid> tables = new HashSet<Guid>();
        /// <summary>The service connection, only on the main till of the group.</summary>
        public static Websocket socket;
        public static IScreen CurrentScreen;
        public static readonly ConcurrentDictionary<Guid, ExternalData> OrderExternalData = new ConcurrentDictionary<Guid, ExternalData>();
        public static BlockingCollection<OrderAction> FiscalExternalData = new BlockingCollection<OrderAction>();
        public static BlockingCollection<Guid> NewOrderExternalData = new BlockingCollection<Guid>();

        public sealed class PayOrderResponse
        {
            public bool RetryLater { get; set; }
            public string ErrorMessage { get; set; }
        }

        private readonly ELSAVIAPaymentProcessor paymentProcessor = new ELSAVIAPaymentProcessor();
        private readonly List<IDisposable> registrations = new List<IDisposable>();
        private readonly ConcurrentDictionary<Guid, bool> closedOrders = new ConcurrentDictionary<Guid, bool>();
        private volatile bool disposed;

        public TallaRel()
        {
            var operations = PluginContext.Operations;
            PluginContext.Log.Info($"TallaRel {ThisAssembly.AssemblyInformationalVersion} запускается");
            terminalGroup = operations.GetHostTerminalsGroup();
            RefreshTables();
            RefreshPaymentType();
            // The queues of a previous start were completed by its Dispose.
            FiscalExternalData = new BlockingCollection<OrderAction>();
            NewOrderExternalData = new BlockingCollection<Guid>();

            Register(operations.RegisterPaymentProcessor(paymentProcessor));
            Register(operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            // Every till answers these for the main till, which asks them through CallTerminalOperation.
            foreach (var name in Websocket.TerminalOperations)
                Register(operations.RegisterTerminalOperation(name, argument => Websocket.HandleTerminalOperation(name, argument)));

            var notifications = PluginContext.Notifications;
            var resubscriber = new NotificationResubscriber(Register, () => disposed, ErrorLog.Write);
            resubscriber.Subscribe("ScreenChanged", notifications.ScreenChanged, screen => CurrentScreen = screen);
            resubscriber.Subscribe("OrderChanged", notifications.OrderChanged, OnOrderChanged, QueueFiscalizedOrders);
            resubscriber.Subscribe("CafeSessionChanged", notifications.CafeSessionChanged, session => socket?.NotifyCashdeskSession(session));
            resubscriber.Subscribe("RestaurantSectionChanged", notifications.RestaurantSectionChanged, section => RefreshTables(), RefreshTables);
            resubscriber.Subscribe("PaymentTypeChanged", notifications.PaymentTypeChanged, paymentType => RefreshPaymentType(), RefreshPaymentType);

            Helpers.OrderPayHelper.HandleFiscalOrders();
            Helpers.OrderPayHelper.HandleNewOrders();
            ExternalDataHelper.HandlePendingExternalData();

            if (Settings.Default.disable_websocet)
                PluginContext.Log.Info("disable_websocet: подключение к сервису выключено");
            else if (terminalGroup.MainTerminal?.Id == operations.GetHostTerminal().Id)
            {
                socket = new Websocket();
                socket.Start();
            }
        }

        private void Register(IDisposable registration)
        {
            lock (registrations)
                registrations.Add(registration);
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> change)
        {
            var order = change.Entity;
            if (change.EventType == EntityEventType.Added)
                NewOrderExternalData.Add(order.Id);
            if (order.Status == OrderStatus.Closed)
            {
                // The till reports a closed order again on later changes; the service is told once.
                if (closedOrders.TryAdd(order.Id, true))
                    socket?.NotifyOrderClosed(order);
            }
            else if (order.IsFiscalizedBeforePayment)
                FiscalExternalData.Add(new OrderAction { OrderId = order.Id });
        }

        /// <summary>
        /// After a lost subscription: open orders fiscalized meanwhile still get their terminal stamped.
        /// </summary>
        private void QueueFiscalizedOrders()
        {
            foreach (var order in PluginContext.Operations.GetOrders().Where(x => x.Status != OrderStatus.Closed && x.IsFiscalizedBeforePayment))
                FiscalExternalData.Add(new OrderAction { OrderId = order.Id });
        }

        private static void RefreshTables()
        {
            tables = new HashSet<Guid>(PluginContext.Operations.GetRestaurantSections()
                .Where(x => x.TerminalsGroup?.Id == terminalGroup.Id)
                .SelectMany(x => x.Tables)
                .Select(x => x.Id));
        }

        private void RefreshPaymentType()
        {
            PaymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => x.PaymentSystemKey == paymentProcessor.PaymentSystemKey);
            if (PaymentType == null)
                PluginContext.Log.Warn("Тип оплаты ELSAVIA не настроен");
        }

        public void Dispose()
        {
            disposed = true;
            lock (registrations)
            {
                foreach (var registration in registrations)
                    registration.Dispose();
                registrations.Clear();
            }
            socket?.Dispose();
            socket = null;
            // Completing the queues ends their consumers.
            FiscalExternalData.CompleteAdding();
            NewOrderExternalData.CompleteAdding();
        }
    }
}
