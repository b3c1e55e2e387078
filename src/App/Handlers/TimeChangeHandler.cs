/*
 * Marks paid delivery orders for auto-closing when the clock reaches the configured V1 time.
 * Elapsed reads the current settings and time and passes them to TimeChange. TimeChange runs two
 * independent rules, one for courier delivery and one for pickup. Each rule filters open, paid,
 * unmarked, active and not-closed orders, then hands each one to a handler. The handler checks the
 * order's status against per-status switches before calling MarkAsAutoClosing, which only records
 * the flag in Storage.
 */
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Workers;

using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

using System;
using System.Linq;

namespace Plugin.AutoClosing.App.Handlers
{
    public class TimeChangeHandler : BaseWorker, IDisposable
    {
        /// <summary>
        /// BaseWorker receives a ten-second span. A rule matching on one tick can match again on
        /// later ticks in the same minute, and the !CheckAutoClosing filter keeps already-marked
        /// orders from being handled twice.
        /// </summary>
        public TimeChangeHandler() : base("TimeChangeHandler", TimeSpan.FromSeconds(10)) { }

        public override void Elapsed()
        {
            var pluginConfig = PluginContext.PluginConfig;
            TimeChange(pluginConfig, DateTime.Now);
        }

        /// <summary>
        /// Time and settings arrive as parameters, so any moment can be checked. Only the hour and
        /// minute of the TimeSpan are compared and seconds are ignored: a 21:30 rule matches from
        /// 21:30:00 to 21:30:59. The TimeSpan's day part plays no role, so 1.21:30 also matches at
        /// 21:30.
        /// </summary>
        internal void TimeChange(Settings pluginConfig, DateTime dateTime)
        {
            if (pluginConfig.Default.V1DeliveryTimeCloseRuleIsActive)
            {
                var closeTime = pluginConfig.Default.V1DeliveryTimeCloseRuleTime;
                if (dateTime.Hour == closeTime.Hours && dateTime.Minute == closeTime.Minutes)
                {
                    // Selects courier orders that are not closed, are paid, are not already
                    // marked, are not ignored and are not recorded as closed. ToList is needed
                    // because ForEach is a List method.
                    PluginContext.Operations.GetDeliveryOrders(false)
                        .Where(item => item.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier)
                        .Where(item => item.Status != OrderStatus.Closed)
                        .Where(item => item.IsPaid())
                        .Where(item => !item.CheckAutoClosing())
                        .Where(item => item.IsActive())
                        .Where(item => !item.IsClosed())
                        .ToList()
                        .ForEach(item =>
                        {
                            PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} для закрытия по времени {1}.", item.Number, pluginConfig.Default.V1DeliveryTimeCloseRuleTime);
                            CourierDeliveryOrderHandle(pluginConfig, item);
                        });
                }
            }

            // This pickup rule is checked even when the courier rule matched on the same tick, and
            // uses its own time.
            if (pluginConfig.Default.V1SelfDeliveryTimeCloseRuleIsActive)
            {
                var closeTime = pluginConfig.Default.V1SelfDeliveryTimeCloseRuleTime;
                if (dateTime.Hour == closeTime.Hours && dateTime.Minute == closeTime.Minutes)
                {
                    PluginContext.Operations.GetDeliveryOrders(false)
                       .Where(item => item.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryPickUp)
                       .Where(item => item.Status != OrderStatus.Closed)
                       .Where(item => item.IsPaid())
                       .Where(item => !item.CheckAutoClosing())
                       .Where(item => item.IsActive())
                       .Where(item => !item.IsClosed())
                       .ToList()
                       .ForEach(item =>
                       {
                           PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} для закрытия по времени {1}.", item.Number, pluginConfig.Default.V1SelfDeliveryTimeCloseRuleTime);
                           SelfDeliveryOrderHandle(pluginConfig, item);
                       });
                }
            }
        }

        /// <summary>
        /// A null order throws ArgumentNullException. The filters above never pass one, since they
        /// read properties of every item.
        /// </summary>
        private void CourierDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }
            // Only OnWay and Delivered orders can be marked, and each needs its own setting. Any
            // other delivery status leaves the order unmarked, and it is checked again on the next
            // tick in the same minute.
            if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
            {
                if (!pluginConfig.Default.V1DeliveryTimeCloseRuleOnWayStatus) return;
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);
            }
            else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered)
            {
                if (!pluginConfig.Default.V1DeliveryTimeCloseRuleDeliveredStatus) return;
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ доставлен.", deliveryOrder.Number);
            }
            else
            {
                return;
            }
            // Marking only writes the Storage record. No payment or status change happens in this
            // handler.
            deliveryOrder.MarkAsAutoClosing();
        }

        /// <summary>
        /// The started check comes first. An order whose items are all CookingCompleted fails it
        /// and reaches the second branch. Mixed item statuses leave the order unmarked. An order
        /// with no items passes the first check.
        /// </summary>
        private void SelfDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }
            if (deliveryOrder.IsFullCookingStarted())
            {
                if (!pluginConfig.Default.V1SelfDeliveryTimeCloseRuleCookingStatus) return;
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ готовится.", deliveryOrder.Number);
            }
            else if (deliveryOrder.IsFullCookingCompleted())
            {
                if (!pluginConfig.Default.V1SelfDeliveryTimeCloseRuleCookedStatus) return;
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ приготовлен.", deliveryOrder.Number);
            }
            else
            {
                return;
            }
            deliveryOrder.MarkAsAutoClosing();
        }

        #region IDispose
        /// <summary>
        /// Runs base disposal through the private overload and suppresses this object's finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The finalizer passes false, so base.Dispose is told it runs without managed cleanup.
        /// </summary>
        ~TimeChangeHandler()
        {
            Dispose(false);
        }
        #endregion
    }
}
