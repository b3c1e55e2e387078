// Stand-in for the front office's plugin API (Resto.Front.Api): only the members that the plugin
// calls, in the namespaces where it looks for them. The in-memory FrontOffice beside this file does
// the work behind them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The plugin's class: the front office creates it on load and disposes it on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface ILicensingService
    {
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
        string GetConfigsDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<EventArgs> CafeSessionOpening { get; }
        IObservable<EventArgs> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders();
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        string TryGetKitchenOrderExternalDataByKey(IKitchenOrder kitchenOrder, string key);
        void PayOrder(IOrder order, bool isProcessed, ICredentials credentials);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        void AddWarningMessage(string message, string caption, TimeSpan? displayTime);
    }

    /// <summary>The front office's services, served by the FrontOffice created last.</summary>
    public static class PluginContext
    {
        /// <summary>
        /// This is null until a FrontOffice is built, so until then each service property gives
        /// null and Shutdown throws, whereas the real front office has its services in place before
        /// it creates the plugin.
        /// </summary>
        internal static FrontOffice FrontOffice { get; set; }

        public static ILog Log => FrontOffice;
        public static IOperationService Operations => FrontOffice;
        public static INotificationService Notifications => FrontOffice;
        public static IPluginIntegrationService Integration => FrontOffice;
        public static IServiceProvider Services => FrontOffice;

        public static void Shutdown(string reason) => FrontOffice.Shutdown(reason);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        Added,
        CookingStarted,
        CookingCompleted
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderItem
    {
        OrderItemStatus Status { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
        string ExternalNumber { get; }
        Guid BaseOrderId { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Collects changes; IOperationService.SubmitChanges applies them.</summary>
    public interface IEditSession
    {
        void SetDeliveryDelivered(IDeliveryOrder deliveryOrder);
        void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder deliveryOrder);
        void SetDeliveryCloseTime(DateTime? closeTime, IDeliveryOrder deliveryOrder);
    }

    public interface ISubmittedEntities
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}
