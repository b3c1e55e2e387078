/*
 * Helpers for checking and closing orders through PluginContext.Operations with the plugin
 * credentials. The two cooking checks pass for an order with no items, because Any over an empty
 * list is false.
 */
using Plugin.AutoClosing.App.Models.Config;

using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

using System;
using System.Linq;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class DeliveryOrderExtensions
    {
        /// <summary>
        /// Both conditions must hold: with ResultSum 500, 500 or 600 processed counts as paid, 499
        /// does not. An order with nothing processed is never paid, even when ResultSum is 0.
        /// </summary>
        public static bool IsPaid(this IOrder deliveryOrder) => deliveryOrder.ProcessedPaymentsSum > 0 && deliveryOrder.ProcessedPaymentsSum >= deliveryOrder.ResultSum;
        
        /// <summary>
        /// Проверка полного начала готовки
        /// </summary>
        public static bool IsFullCookingStarted(this IDeliveryOrder deliveryOrder) => !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingStarted);
        /// <summary>
        /// Проверка полного завершения готовки
        /// </summary>
        public static bool IsFullCookingCompleted(this IDeliveryOrder deliveryOrder) => !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingCompleted);

        /// <summary>
        /// Pays the order, then records courier delivery and closes it. A
        /// PaymentActionFailedException is only logged as a warning, and closing goes on. Other
        /// exceptions propagate.
        /// </summary>
        public static void CloseAsCourierDelivery(this IDeliveryOrder deliveryOrder)
        {
            try
            {
                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(deliveryOrder.Id), true, PluginContext.Credentials);
                PluginContext.Logger.InfoFormat("Order {0} paid successfully", deliveryOrder.Id);
            }
            catch (Resto.Front.Api.Exceptions.PaymentActionFailedException e)
            {
                PluginContext.Logger.WarnFormat("Order {0} may have been paid : {1}", deliveryOrder.Id, e.Message);
            }
            // The order is read again so the status checks and edits below see the state after
            // payment.
            deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
            var session = PluginContext.Operations.CreateEditSession();
            // An order still OnWay is first marked delivered, with the current time as its actual
            // delivery time, and submitted. It is then read again and a new session is opened, so
            // the close-time edit targets the updated order.
            if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
            {
                session.SetDeliveryDelivered(deliveryOrder);
                session.ChangeDeliveryActualDeliverTime(DateTime.Now, deliveryOrder);
                PluginContext.Operations.SubmitChanges(session, PluginContext.Credentials);
                deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                session = PluginContext.Operations.CreateEditSession();
            }
            // The close time is set whatever the delivery status was.
            session.SetDeliveryCloseTime(DateTime.Now, deliveryOrder);
            PluginContext.Operations.SubmitChanges(session, PluginContext.Credentials);
        }

        /// <summary>
        /// Unlike the courier path, the order is paid as passed in, with no fresh read and no
        /// exception handling.
        /// </summary>
        public static void CloseAsSelfDelivery(this IDeliveryOrder deliveryOrder)
        {
            PluginContext.Operations.PayOrder(deliveryOrder, true, PluginContext.Credentials);
        }

        public static void CloseCommonOrder(this IOrder order)
        {
            PluginContext.Operations.PayOrder(order, true, PluginContext.Credentials);
        }
    }
}
