/*
 * Reacts to the front API's cafe session opening and closing notifications by keeping the shared
 * Consts.CafeSessionOpen flag up to date and running auto-closing work when a session opens.
 * Without the order-status mode, opening a session scans unclosed, paid, active delivery orders
 * not yet flagged. Each such order goes to a pickup or courier handler, which marks it for
 * auto-closing when the matching V1 setting allows its current state. With the order-status mode,
 * opening a session instead tidies and saves the plugin Storage. The subscriptions made in the
 * constructor live until Dispose is called.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.AutoClosing.App.Data;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;

namespace Plugin.AutoClosing.App.Handlers
{
    /// <summary>
    /// Обработчик изменений сессии кафе
    /// </summary>
    public class CafeSessionChangeHandler : IDisposable
    {
        /// <summary>
        /// Holds both notification subscriptions as one CompositeDisposable, so a single Dispose
        /// call detaches the handler from both streams.
        /// </summary>
        private readonly IDisposable subscriptions;

        /// <summary> Конструктор </summary>
        public CafeSessionChangeHandler()
        {
            var disposable = new CompositeDisposable();

            // The notification payload is ignored: only the fact that a session is opening
            // matters.
            disposable.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(item =>
            {
                CafeSessionOpeningHandle();
            }));
            

            disposable.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(item =>
            {
                CafeSessionClosingHandle();
            }));
            
            
            subscriptions = disposable;
        }

        /// <summary>
        /// Обработчик открытия смены кафе
        /// </summary>
        private void CafeSessionOpeningHandle()
        {
            try
            {
                // The V1 order scan and the V2 storage upkeep sit in separate try blocks, so an
                // exception in the scan is logged and does not stop the storage step.
                PluginContext.Logger.Info($"CafeSessionOpeningHandle");
                //устанавливаем статус сессии - IsCafeSessionOpened
                Consts.CafeSessionOpen = true;

                //Получаем конфиг
                var pluginConfig = PluginContext.PluginConfig;
                //если не используется машина автозакрытия, то работает старая логика.
                if (!pluginConfig.UseOrderStatus())
                {
                    // ToList takes a snapshot of the filtered orders before any of them is marked,
                    // and it is needed because ForEach is a List method. Status and IsClosed are
                    // both checked, and CheckAutoClosing skips orders already marked on an earlier
                    // pass.
                    PluginContext.Operations.GetDeliveryOrders(false)
                        .Where(item => item.Status != OrderStatus.Closed)
                        .Where(item => item.IsPaid())
                        .Where(item => !item.CheckAutoClosing())
                        .Where(item => item.IsActive())
                        .Where(item => !item.IsClosed()).ToList().ForEach(item =>
                        {
                            DeliveryOrderHandle(pluginConfig, item);
                        });
                }
            }
            catch (Exception ex)
            {
                // Only the message and exception are logged; the session-opening notification
                // itself is not aborted.
                PluginContext.Logger.Error(ex.Message, ex);
            }

            
            try
            {
                //Получаем конфиг
                var pluginConfig = PluginContext.PluginConfig;

                // Runs only in the order-status mode, the opposite of the condition in the first
                // block, so each session opening takes exactly one of the two paths.
                if (pluginConfig.UseOrderStatus())
                {
                    //После открытия смены снимаем флаг закрытия смены - Ignore раз в сутки. При этом очищаем список устаревших заказов.
                    if (pluginConfig.Default.V2CloseOrdersOnOpenSession)
                    {
                        // Unignoring happens before RemoveOutdatedData and Save, so the saved
                        // state already includes the cleared flags.
                        Storage.UnignoreData();
                    }
                    //если используется машина автозакрытия, то работает новая логика. Сохраняем данные после действующей сессии.
                    Storage.RemoveOutdatedData();
                    Storage.Save();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Обработчик закрытия смены кафе
        /// </summary>
        private void CafeSessionClosingHandle()
        {
            PluginContext.Logger.Info($"CafeSessionClosingHandle");
            // Only resets the shared flag; no orders are touched when a session closes.
            Consts.CafeSessionOpen = false;
        }

        /// <summary>
        /// обработчик для доставки.
        /// </summary>
        /// <param name="pluginConfig"></param>
        /// <param name="deliveryOrder"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private void DeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            PluginContext.Logger.InfoFormat(
                "Найден подходящий заказ {0} при открытии смены.",
                deliveryOrder.Number);

            // Only pickup and courier orders are dispatched; any other service type is logged as
            // found but left unmarked.
            if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryPickUp)
            {
                this.SelfDeliveryOrderHandle(pluginConfig, deliveryOrder);
            }
            else if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
            {
                this.CourierDeliveryOrderHandle(pluginConfig, deliveryOrder);
            }
        }

        /// <summary>
        /// обработчик для курьерской доставки.
        /// </summary>
        /// <param name="pluginConfig"></param>
        /// <param name="deliveryOrder"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private void CourierDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            // The courier rule as a whole is gated first; each delivery status then has its own
            // sub-flag.
            if (!pluginConfig.Default.V1DeliverySessionCloseRuleIsActive)
            {
                return;
            }

            //order for deliveryman
            if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
            {
                // This early return leaves the whole method, not just this branch, so an on-way
                // order with this setting off is never marked.
                if (!pluginConfig.Default.V1DeliverySessionCloseRuleOnWayStatus)
                {
                    return;
                }

                PluginContext.Logger.InfoFormat(
                    "Заказ {0} помечен на автозакрытие так как заказ в пути.",
                    deliveryOrder.Number);

                deliveryOrder.MarkAsAutoClosing();
            }

            if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered)
            {
                // A delivered order is marked only when this sub-flag is set, even if the on-way
                // sub-flag is set.
                if (!pluginConfig.Default.V1DeliverySessionCloseRuleDeliveredStatus)
                {
                    return;
                }

                PluginContext.Logger.InfoFormat(
                    "Заказ {0} помечен на автозакрытие так как заказ доставлен.",
                    deliveryOrder.Number);

                deliveryOrder.MarkAsAutoClosing();
            }
        }

        /// <summary>
        /// обработчик для самовывоза.
        /// </summary>
        /// <param name="pluginConfig"></param>
        /// <param name="deliveryOrder"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private void SelfDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            // Pickup orders follow their own rule switch, separate from the courier one.
            if (!pluginConfig.Default.V1SelfDeliverySessionCloseRuleIsActive)
            {
                return;
            }

            // isCooking is true only when every item is CookingStarted, and isCooked only when
            // every item is CookingCompleted. For example, items [CookingStarted,
            // CookingCompleted] make both false, so the order is not marked. An order with no
            // items makes both true, and the cooking branch wins.
            bool isCooking = !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingStarted);
            bool isCooked = !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingCompleted);
            // Checked before isCooked, so when both are true (no items) only the cooking sub-flag
            // decides.
            if (isCooking)
            {
                //order has not been cooked
                if (!pluginConfig.Default.V1SelfDeliverySessionCloseRuleCookingStatus)
                {
                    return;
                }

                PluginContext.Logger.InfoFormat(
                    "Заказ {0} помечен на автозакрытие так как заказ готовится.",
                    deliveryOrder.Number);

                deliveryOrder.MarkAsAutoClosing();
            }
            else if (isCooked)
            {
                //order has been cooked
                if (!pluginConfig.Default.V1SelfDeliverySessionCloseRuleCookedStatus)
                {
                    return;
                }

                PluginContext.Logger.InfoFormat(
                    "Заказ {0} помечен на автозакрытие так как заказ приготовлен.",
                    deliveryOrder.Number);

                deliveryOrder.MarkAsAutoClosing();
            }
        }

        /// <summary> Dispose </summary>
        public void Dispose()
        {
            // The finalizer is suppressed because the subscriptions have already been released
            // here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the explicit Dispose path releases the subscriptions.
                if (subscriptions != null)
                {
                    subscriptions.Dispose();
                }
            }
        }

        /// <summary>
        /// Защищает ресурсы
        /// </summary>
        ~CafeSessionChangeHandler()
        {
            // Dispose(false) releases nothing, so the subscriptions stay active until Dispose is
            // called directly.
            Dispose(false);
        }
    }
}
