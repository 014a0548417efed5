// Stand-in for the till program's API: the context the till hands to a plug-in.
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        /// <summary>An existing, writable folder that belongs to the plug-in.</summary>
        string GetDataStorageDirectoryPath();
        /// <summary>Version of the till program.</summary>
        string GetHostVersion();
    }

    public interface IReceiptPrinter { }

    public enum EntityEventType { Added, Updated, Removed }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<ICafeSession> CafeSessionChanged { get; }
        IObservable<IRestaurantSection> RestaurantSectionChanged { get; }
        IObservable<IPaymentType> PaymentTypeChanged { get; }
    }
}
