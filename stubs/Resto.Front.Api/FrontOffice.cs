// Stand-in for the front office behind the plugin API: an in-memory front office that holds orders,
// delivery orders and kitchen orders, pays and edits them, and raises the notifications the plugin
// subscribes to. Its public members beyond the API give tests and the runner the cashier's side.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class FrontOffice : IOperationService, INotificationService, IPluginIntegrationService, IServiceProvider, ILog
    {
        private readonly string configsDirectory;
        private readonly string dataDirectory;
        private readonly List<Order> orders = new List<Order>();
        private readonly List<KitchenOrder> kitchenOrders = new List<KitchenOrder>();
        private readonly Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> buttons =
            new Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<EventArgs> cafeSessionOpening = new Subject<EventArgs>();
        private readonly Subject<EventArgs> cafeSessionClosing = new Subject<EventArgs>();

        /// <summary>The new front office is the one that PluginContext serves from now on.</summary>
        public FrontOffice(string configsDirectory, string dataDirectory)
        {
            this.configsDirectory = configsDirectory;
            this.dataDirectory = dataDirectory;
            PluginContext.FrontOffice = this;
        }

        /// <summary>Each log line, with its level first.</summary>
        public event Action<string> Logged;

        public ConcurrentQueue<string> LogLines { get; } = new ConcurrentQueue<string>();

        public ConcurrentQueue<string> Warnings { get; } = new ConcurrentQueue<string>();

        public string ShutdownReason { get; private set; }

        public IReadOnlyCollection<string> Buttons => buttons.Keys.ToList();

        // The cashier's side.

        public T Add<T>(T order) where T : Order
        {
            lock (orders)
            {
                orders.Add(order);
            }
            RaiseChanged(order);
            return order;
        }

        public void Change<T>(T order, Action<T> change) where T : Order
        {
            change(order);
            RaiseChanged(order);
        }

        public KitchenOrder Add(KitchenOrder kitchenOrder)
        {
            lock (kitchenOrders)
            {
                kitchenOrders.Add(kitchenOrder);
            }
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
            return kitchenOrder;
        }

        public void Change(KitchenOrder kitchenOrder, Action<KitchenOrder> change)
        {
            change(kitchenOrder);
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
        }

        public void OpenCafeSession() => cafeSessionOpening.OnNext(EventArgs.Empty);

        public void CloseCafeSession() => cafeSessionClosing.OnNext(EventArgs.Empty);

        /// <summary>
        /// This passes null for the view manager and the printer, where the real front office hands
        /// the callback live ones; a caption that was never added throws KeyNotFoundException.
        /// </summary>
        public void ClickButton(string caption) => buttons[caption]((null, null));

        public void Shutdown(string reason)
        {
            // This only records the reason and logs it; unlike the real PluginContext.Shutdown,
            // the plugin is neither disposed nor unloaded and keeps running.
            ShutdownReason = reason;
            Write("SHUTDOWN", reason);
        }

        private void RaiseChanged(Order order) => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        // INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;
        public IObservable<EventArgs> CafeSessionOpening => cafeSessionOpening;
        public IObservable<EventArgs> CafeSessionClosing => cafeSessionClosing;

        // IOperationService

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException("Order " + orderId + " not found");

        public IOrder TryGetOrderById(Guid orderId) => GetOrders().FirstOrDefault(order => order.Id == orderId);

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) =>
            GetOrderById(orderId) as IDeliveryOrder ?? throw new InvalidOperationException("Order " + orderId + " is no delivery order");

        public IReadOnlyList<IOrder> GetOrders()
        {
            lock (orders)
            {
                return orders.ToList();
            }
        }

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) =>
            GetOrders().OfType<IDeliveryOrder>().Where(order => includeDeleted || order.Status != OrderStatus.Deleted).ToList();

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (kitchenOrders)
            {
                return kitchenOrders.ToList();
            }
        }

        public string TryGetKitchenOrderExternalDataByKey(IKitchenOrder kitchenOrder, string key) =>
            ((KitchenOrder)kitchenOrder).ExternalData.TryGetValue(key, out var data) ? data : null;

        /// <summary>Closes the order; a closed or deleted order can't be paid.</summary>
        public void PayOrder(IOrder order, bool isProcessed, ICredentials credentials)
        {
            var current = (Order)GetOrderById(order.Id);
            if (current.Status == OrderStatus.Closed || current.Status == OrderStatus.Deleted)
            {
                throw new PaymentActionFailedException("Order " + current.Number + " is " + current.Status);
            }
            Change(current, paid => paid.Status = OrderStatus.Closed);
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>Applies the session's changes, none of them when one touches a deleted order.</summary>
        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var changes = ((EditSession)editSession).Changes;
            var deleted = changes.Select(change => change.Order).FirstOrDefault(order => order.Status == OrderStatus.Deleted);
            if (deleted != null)
            {
                throw new ConstraintViolationException("Order " + deleted.Number + " is deleted");
            }
            changes.ForEach(change => change.Apply(change.Order));
            foreach (var order in changes.Select(change => change.Order).Distinct())
            {
                RaiseChanged(order);
            }
            return new SubmittedEntities();
        }

        /// <summary>
        /// Any pin gives credentials here, while the real front office checks the pin against its
        /// users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials(pin);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            buttons.Add(caption, callback);
            return Disposable.Create(() => buttons.Remove(caption));
        }

        public void AddWarningMessage(string message, string caption, TimeSpan? displayTime)
        {
            // displayTime is ignored and nothing is shown: the message only goes to Warnings and
            // the log, where the real front office shows it on the terminal.
            Warnings.Enqueue(message);
            Write("MESSAGE", caption + ": " + message);
        }

        // IPluginIntegrationService

        public string GetDataStorageDirectoryPath() => dataDirectory;

        public string GetConfigsDirectoryPath() => configsDirectory;

        // IServiceProvider

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        // ILog

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private void Write(string level, string message)
        {
            var line = level + " " + message;
            LogLines.Enqueue(line);
            Logged?.Invoke(line);
        }

        private sealed class Credentials : ICredentials
        {
            public Credentials(string pin)
            {
                Pin = pin;
            }

            public string Pin { get; }
        }

        private sealed class SubmittedEntities : ISubmittedEntities
        {
        }

        private sealed class EditSession : IEditSession
        {
            public List<(DeliveryOrder Order, Action<DeliveryOrder> Apply)> Changes { get; } = new List<(DeliveryOrder, Action<DeliveryOrder>)>();

            public void SetDeliveryDelivered(IDeliveryOrder deliveryOrder) =>
                Changes.Add(((DeliveryOrder)deliveryOrder, order => order.DeliveryStatus = DeliveryStatus.Delivered));

            public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder deliveryOrder) =>
                Changes.Add(((DeliveryOrder)deliveryOrder, order => order.ActualDeliverTime = actualDeliverTime));

            public void SetDeliveryCloseTime(DateTime? closeTime, IDeliveryOrder deliveryOrder) =>
                Changes.Add(((DeliveryOrder)deliveryOrder, order =>
                {
                    order.CloseTime = closeTime;
                    order.DeliveryStatus = DeliveryStatus.Closed;
                }));
        }
    }

    /// <summary>An order as the front office holds it; change it through FrontOffice.Change.</summary>
    public class Order : IOrder, IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum { get; set; }
        public OrderStatus Status { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
        public IOrderType OrderType => this;
        public string OriginName { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; } = new IOrderItem[0];
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    public class OrderItem : IOrderItem
    {
        public OrderItem(OrderItemStatus status)
        {
            Status = status;
        }

        public OrderItemStatus Status { get; set; }
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public string ExternalNumber { get; set; }
        public Guid BaseOrderId { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
    }
}
