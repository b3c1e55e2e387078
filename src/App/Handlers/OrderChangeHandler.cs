/*
 * Reacts to order and kitchen-order change notifications from the front API and decides whether a
 * paid, active, unclosed order should be marked for auto-closing. Both entry handlers filter the
 * order and pass it to OrderHandle(IOrder). That method sends delivery orders to a pick-up or
 * courier handler by service type, and all other orders to a common handler. Each route applies
 * per-source settings when UseOrderStatus holds; otherwise the delivery routes fall back to global
 * Default rules. Per-source rules compare either the order's own status or the balancer state in
 * every kitchen order's external data against a configured closure state, and the Rx subscriptions
 * made in the constructor live until Dispose is called.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Handlers
{
    public class OrderChangeHandler : IDisposable
    {
        /// <summary>
        /// Holds the three notification subscriptions as one CompositeDisposable so Dispose can
        /// release them together; it is assigned once in the constructor and never replaced.
        /// </summary>
        private readonly IDisposable subscriptions;

        public OrderChangeHandler()
        {
            var disposable = new CompositeDisposable();

            // This first subscription only logs: it writes a diagnostic line for changes to
            // active, unclosed orders, and its filter does not include the paid and not-yet-marked
            // checks done in OrderHandle.
            disposable.Add(
                PluginContext.Notifications.OrderChanged
                    .Where(item => item.Entity.IsActive())
                    .Where(item => !item.Entity.IsClosed())
                    .Select(item => item.Entity)
                    .Subscribe(order =>
                    {
                        // Delivery status and service type are read with null-conditional access,
                        // so a non-delivery order or one without an order type logs an empty value
                        // instead of throwing.
                        PluginContext.Logger.InfoFormat("Заказ {0}:{1} был изменен.\n" +
                                                        "  Сумма заказа {2}. Cумма покрытая проведенными платежами {3}\n" +
                                                        "  Статус заказа: {4}\n" +
                                                        "  Статус доставки: {5}\n" +
                                                        "  Тип заказа: {6}\n" +
                                                        "  Источник заказа: {7}",
                            order.Number,
                            order.Id,
                            order.ResultSum,
                            order.ProcessedPaymentsSum,
                            order.Status.ToString(),
                            (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                            order.OrderType?.OrderServiceType.ToString(),
                            order.OriginName);
                    }));

            // This subscription receives every order change unfiltered;
            // OrderHandle(EntityChangedEventArgs) applies the eligibility rule itself.
            disposable.Add(PluginContext.Notifications.OrderChanged.Subscribe(OrderHandle));
            // Kitchen order changes are watched too, because the balancer check reads state from
            // kitchen-order external data, so a change there can make the parent order eligible.
            disposable.Add(PluginContext.Notifications.KitchenOrderChanged.Subscribe(KitchenOrderChanged));

            subscriptions = disposable;
        }

        /// <summary>
        /// Entry point for order notifications; any exception raised while checking or handling is
        /// logged here and is not rethrown into the notification pipeline.
        /// </summary>
        private void OrderHandle(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                // Marking is attempted only for orders that are not deleted, are paid, are not
                // yet marked, are active and are not closed.
                if (order.Status != OrderStatus.Deleted
                    && order.IsPaid()
                    && !order.CheckAutoClosing()
                    && order.IsActive()
                    && !order.IsClosed())
                {
                    // Passes the entity to the IOrder overload, which picks the delivery or common
                    // route.
                    OrderHandle(order);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        private void KitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                var kitchenOrder = args.Entity;
                // The parent order is looked up by the kitchen order's BaseOrderId; a null result
                // is handled below by logging empty order fields and skipping the eligibility
                // check.
                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                // Logged before any filtering, so every kitchen-order change is recorded even when
                // nothing gets marked.
                PluginContext.Logger.InfoFormat("Кухонный заказ {0}:{1}:{2} - {3}:{4} был изменен.\n" +
                                                "  Сумма заказа {5}. Cумма покрытая проведенными платежами {6}\n" +
                                                "  Статус заказа: {7}\n" +
                                                "  Статус доставки: {8}\n" +
                                                "  Тип заказа: {9}\n" +
                                                "  Источник заказа: {10}",
                    kitchenOrder.Id,
                    kitchenOrder.Number,
                    kitchenOrder.ExternalNumber,
                    order?.Number,
                    order?.Id,
                    order?.ResultSum,
                    order?.ProcessedPaymentsSum,
                    order?.Status.ToString(),
                    (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                    order?.OrderType?.OrderServiceType.ToString(),
                    order?.OriginName);
                // Same eligibility rule as in the order-notification handler, plus a null check
                // for a parent order that could not be found.
                if (order != null &&
                    order.Status != OrderStatus.Deleted &&
                    order.IsPaid() && 
                    !order.CheckAutoClosing()&&
                    order.IsActive() && 
                    !order.IsClosed())
                {
                    OrderHandle(order);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Dispatches on runtime type: any IDeliveryOrder, whatever its service type, goes to
        /// DeliveryOrderHandle, and every other order goes to CommonOrderHandle. A null order
        /// throws inside the try, so it ends as a logged error rather than an exception for the
        /// caller.
        /// </summary>
        private void OrderHandle(IOrder order)
        {
            try
            {
                if (order == null)
                {
                    throw new ArgumentNullException(nameof(order));
                }

                if (order is IDeliveryOrder deliveryOrder)
                {
                    DeliveryOrderHandle(deliveryOrder);
                }
                else
                {
                    CommonOrderHandle(order);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Handles non-delivery orders. Only per-source settings apply here; when UseOrderStatus is
        /// false there is no fallback rule and this method never marks the order.
        /// </summary>
        private void CommonOrderHandle(IOrder order)
        {
            try
            {
                PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при изменении.", order.Number);

                var pluginConfig = PluginContext.PluginConfig;

                if (pluginConfig.UseOrderStatus())
                {
                    // Source lookup: a blank or missing origin selects the first source with a
                    // blank name; otherwise the first source whose trimmed name equals the trimmed
                    // origin, compared case-sensitively. For example, origin " Web " matches a
                    // source named "Web " but not one named "web". With duplicate names, the
                    // earliest source wins.
                    var sourceName = order.OriginName?.Trim();
                    var source = string.IsNullOrWhiteSpace(sourceName)
                        ? pluginConfig.GetSources().FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                        : pluginConfig.GetSources().FirstOrDefault(x => x.Name?.Trim() == sourceName);

                    // Unlike the delivery handlers, these two early exits write no log line.
                    if (source == null)
                    {
                        return;
                    }

                    if (!source.CloseCommonOrders.IsActive)
                    {
                        return;
                    }

                    if (source.CloseCommonOrders.IsUseBalancerStatuses) //Использование статусов пейджера
                    {
                        // All kitchen orders are fetched and filtered by BaseOrderId on every
                        // call.
                        var kitchenOrders = PluginContext.Operations.GetKitchenOrders().Where(x => x.BaseOrderId == order.Id).ToList();
                        PluginContext.Logger.Info(
                            $"Заказ {order.Number}:{order.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseCommonOrders.ClosureOrderState}");
                        // Any() is required because All() returns true on an empty list; without
                        // it, an order with no kitchen orders would be marked at once. All() stops
                        // at the first kitchen order that fails, so later ones are neither
                        // processed nor logged.
                        if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                            ProcessKitchenOrder(kitchenOrder, order, source.CloseCommonOrders.ClosureOrderState, pluginConfig.Default.V2CloseOnClear)))
                        {
                            PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);
                            order.MarkAsAutoClosing();
                        }
                    }
                    else
                    {
                        // Despite its name, this value is an OrderStatus parsed from the
                        // configured closure state. The >= comparison follows the enum's numeric
                        // order, so the configured status and every later one qualify. An
                        // unparsable value leaves it null, the lifted comparison is false, and the
                        // order stays unmarked.
                        var deliveryStatus = source.CloseCommonOrders.ClosureOrderState.ParseToEnum<OrderStatus>();
                        if (deliveryStatus != null &&
                            order.Status >= deliveryStatus)
                        {
                            PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);
                            order.MarkAsAutoClosing();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Routes delivery orders by service type; any service type other than pick-up and courier
        /// is ignored. Exceptions from both sub-handlers, including JSON parse errors raised in
        /// ProcessKitchenOrder, are caught and logged here.
        /// </summary>
        private void DeliveryOrderHandle(IDeliveryOrder deliveryOrder)
        {
            try
            {
                if (deliveryOrder == null)
                {
                    throw new ArgumentNullException(nameof(deliveryOrder));
                }

                PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при изменении.", deliveryOrder.Number);

                var pluginConfig = PluginContext.PluginConfig;

                if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryPickUp)
                {
                    SelfDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
                else if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier)
                {
                    CourierDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Courier rule. With per-source settings it mirrors the common handler but compares
        /// DeliveryStatus instead; otherwise it uses the global V1 flags, under which only OnWay
        /// and Delivered can trigger marking.
        /// </summary>
        private void CourierDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.UseOrderStatus())
            {
                var sourceName = deliveryOrder.OriginName?.Trim();
                var source = string.IsNullOrWhiteSpace(sourceName)
                    ? pluginConfig.GetSources().FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                    : pluginConfig.GetSources().FirstOrDefault(x => x.Name?.Trim() == sourceName);

                // A missing source or inactive rule is logged with the order id so a configuration
                // gap can be traced.
                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryByCourierOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} CloseDeliveryByCourierOrders не активно");
                    return;
                }

                if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses) //Использование статусов пейджера
                {
                    var kitchenOrders = PluginContext.Operations.GetKitchenOrders().Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();
                    PluginContext.Logger.Info(
                        $"Заказ {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryByCourierOrders.ClosureOrderState}");
                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                        ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryByCourierOrders.ClosureOrderState, pluginConfig.Default.V2CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // Parsed by name; as with order status, the configured delivery status or any
                    // later one in enum order qualifies.
                    var deliveryStatus = source.CloseDeliveryByCourierOrders.ClosureOrderState.ParseToEnum<DeliveryStatus>();
                    if (deliveryStatus != null &&
                        deliveryOrder.DeliveryStatus >= deliveryStatus)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                    else
                    {
                        // Also reached when the configured state fails to parse; the parsed value
                        // is then null and appears empty in the message.
                        PluginContext.Logger.Info(
                            $"Заказ {deliveryOrder.Id} статус меньше {source.CloseDeliveryByCourierOrders.ClosureOrderState} ({deliveryOrder.DeliveryStatus}<{deliveryStatus})");
                    }
                }
            }
            else
            {
                // V1 fallback: the master flag gates both status rules and each status has its own
                // flag. For example, with the master flag on and only the Delivered flag on, an
                // order on its way is left alone and is marked once it becomes Delivered.
                if (!pluginConfig.Default.V1DeliveryStatusCloseRuleIsActive)
                {
                    return;
                }

                if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
                {
                    if (!pluginConfig.Default.V1DeliveryStatusCloseRuleOnWayStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered)
                {
                    if (!pluginConfig.Default.V1DeliveryStatusCloseRuleDeliveredStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ доставлен.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Pick-up rule. The per-source path either checks kitchen-order balancer states or matches
        /// a DeliveryPickUpEnum value exactly; the V1 fallback checks cooking progress against
        /// global flags.
        /// </summary>
        private void SelfDeliveryOrderHandle(Settings pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.UseOrderStatus())
            {
                var sourceName = deliveryOrder.OriginName?.Trim();
                var source = string.IsNullOrWhiteSpace(sourceName)
                    ? pluginConfig.GetSources().FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                    : pluginConfig.GetSources().FirstOrDefault(x => x.Name?.Trim() == sourceName);

                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryPickUpOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} CloseDeliveryPickUpOrders не активно");
                    return;
                }

                if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses) //Использование статусов пейджера
                {
                    var kitchenOrders = PluginContext.Operations.GetKitchenOrders().Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();
                    PluginContext.Logger.Info(
                        $"Заказ {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                        ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryPickUpOrders.ClosureOrderState, pluginConfig.Default.V2CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // Unlike the courier and common handlers, a configured value that does not
                    // parse is logged and stops processing here.
                    var deliveryPickUpState = source.CloseDeliveryPickUpOrders.ClosureOrderState.ParseToEnum<DeliveryPickUpEnum>();
                    if (deliveryPickUpState == null)
                    {
                        PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} статус из конфига не найден {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                        return;
                    }

                    // This is an exact match, not a threshold: configured New marks only while the
                    // delivery status is exactly New, CookingStarted requires
                    // IsFullCookingStarted, CookingCompleted requires IsFullCookingCompleted, and
                    // any other enum value never marks.
                    var isClosureOrder = false;
                    if (deliveryPickUpState == DeliveryPickUpEnum.New && deliveryOrder.DeliveryStatus == DeliveryStatus.New)
                    {
                        isClosureOrder = true;
                    }
                    else if (deliveryPickUpState == DeliveryPickUpEnum.CookingStarted && deliveryOrder.IsFullCookingStarted())
                    {
                        isClosureOrder = true;
                    }
                    else if (deliveryPickUpState == DeliveryPickUpEnum.CookingCompleted && deliveryOrder.IsFullCookingCompleted())
                    {
                        isClosureOrder = true;
                    }

                    if (isClosureOrder)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
            }
            else
            {
                if (!pluginConfig.Default.V1SelfDeliveryStatusCloseRuleIsActive)
                {
                    return;
                }

                // The cooking-started test runs first; if it holds and its flag is off, the method
                // returns without trying the cooked rule.
                if (deliveryOrder.IsFullCookingStarted())
                {
                    if (!pluginConfig.Default.V1SelfDeliveryStatusCloseRuleCookingStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в готовке.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.IsFullCookingCompleted())
                {
                    if (!pluginConfig.Default.V1SelfDeliveryStatusCloseRuleCookedStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ приготовлен.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Decides whether one kitchen order satisfies the balancer rule. It returns true only when
        /// its external data is JSON with an integer "state" and a "deleted" set explicitly to
        /// false, and either closeOnClear is set and "clear" is true, or state is at least the
        /// integer in closureOrderState. There is no try block, so a JSON error propagates to the
        /// calling handler's catch.
        /// </summary>
        private bool ProcessKitchenOrder(IKitchenOrder kitchenOrder, IOrder order, string closureOrderState, bool closeOnClear)
        {
            if (kitchenOrder != null)
            {
                // The JSON is read from the kitchen order's external data under a fixed key; empty
                // or whitespace data means the kitchen order counts as not ready.
                var kitchenOrderExternalData = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(
                    kitchenOrder, "Resto.Front.Api.KDSBalancePlugin.Data");
                PluginContext.Logger.Info(
                    $"Заказ {kitchenOrder.Number}:{kitchenOrder.Id} {order.Number}:{order.Id}, kitchenOrderExternalData: {kitchenOrderExternalData}");
                if (string.IsNullOrWhiteSpace(kitchenOrderExternalData))
                {
                    return false;
                }

                // The string is parsed again for each field that is read.
                if (!int.TryParse(JObject.Parse(kitchenOrderExternalData)?["state"]?.ToString(), out var state))
                {
                    return false;
                }

                // The non-short-circuit | means a missing or non-boolean "deleted" fails just like
                // true: {"state":3} returns false, while {"state":3,"deleted":false} continues.
                if (!bool.TryParse(JObject.Parse(kitchenOrderExternalData)?["deleted"]?.ToString(), out var deleted) | deleted)
                {
                    return false;
                }

                // When closeOnClear is set, a true "clear" counts as ready regardless of state or
                // the closure setting.
                if (closeOnClear && bool.TryParse(JObject.Parse(kitchenOrderExternalData)?["clear"]?.ToString(), out var clear) & clear)
                {
                    return true;
                }

                // Here the closure state must be an integer, whereas the non-balancer branches
                // parse it as an enum name; a status name in the config yields false for every
                // kitchen order.
                if (!int.TryParse(closureOrderState, out var targetState))
                {
                    return false;
                }

                // Worked case: data {"state":3,"deleted":false} with closure state "2" gives 3 >=
                // 2, so true; with "4" the method falls through to false.
                if (state >= targetState)
                {
                    return true;
                }
            }
            else
            {
                // A null kitchen order is logged and counts as not ready.
                PluginContext.Logger.Info($"Заказ {order.Number} - кухонный заказ не найден");
            }

            return false;
        }

        /// <summary>
        /// Освобождение управляемых ресурсов
        /// </summary>
        public void Dispose()
        {
            // Releases the subscriptions and suppresses finalization, since the finalizer would
            // have nothing left to do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The subscriptions are managed objects, so they are disposed only on the explicit path
        /// and the finalizer path does nothing. Repeated Dispose calls are harmless because
        /// CompositeDisposable ignores a second disposal.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                subscriptions?.Dispose();
            }
        }

        #region Деструктор

        /// <summary>
        /// Деструктор
        /// </summary>
        ~OrderChangeHandler()
        {
            // Passes false, so the subscriptions are not touched from the finalizer thread.
            Dispose(false);
        }

        #endregion
    }
}
