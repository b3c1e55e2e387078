/*
 * Keeps a per-order auto-closing record in Storage, keyed by order id, with flags for marked,
 * ignored and closed, plus an attempt counter. Reads treat a missing record as unmarked, active
 * and not closed. Setters other than MarkAsAutoClosing do nothing when no record exists, and each
 * change that sets a flag calls Storage.Save.
 */
using Plugin.AutoClosing.App.Models.Config;

using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    public static class DeliveryOrderAutoClosingDataExtensions
    {
        /// <summary>
        /// The limit is read from the config on first use and kept for the life of the process, so
        /// later config changes do not affect it.
        /// </summary>
        private static int? _maxAttemptsCount;

        private static int MaxAttemptsCount => GetMaxAttemptsCount();

        private static int GetMaxAttemptsCount()
        {
            if (!_maxAttemptsCount.HasValue)
            {
                _maxAttemptsCount = PluginContext.PluginConfig.Default.V2MaxCloseAttemptsCount;
            }
            return _maxAttemptsCount.Value;
        }

        /// <summary>
        /// Creates the record on first marking, so this is the only method that adds records. It
        /// returns the same order so calls can be chained.
        /// </summary>
        public static IOrder MarkAsAutoClosing(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            if(autoClosingData == null)
            {
                autoClosingData = new AutoClosingData
                {
                    OrderId = order.Id
                };
                Storage.AddData(autoClosingData);
            }
            autoClosingData.AutoClosing = true;
            Storage.Save();
            return order;
        }

        public static bool CheckAutoClosing(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            return autoClosingData != null && autoClosingData.AutoClosing;
        }

        public static bool IsActive(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            // Orders with no record count as active. Only an explicit Ignore deactivates an order.
            return autoClosingData == null || !autoClosingData.Ignore;
        }
        public static void Ignore(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            if (autoClosingData != null)
            {
                autoClosingData.Ignore = true;
                Storage.Save();
                PluginContext.Logger.Info($"Заказ {order.Id} Ignore=true");
            }
        }

        public static bool IsClosed(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            return autoClosingData != null && autoClosingData.Closed;
        }

        public static void SetClosed(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            if (autoClosingData != null)
            {
                autoClosingData.Closed = true;
                Storage.Save();
            }
        }
        /// <summary>
        /// The count is saved only when it reaches the limit, through Ignore's call to
        /// Storage.Save. With a limit of 3, the third call raises the count to 3, and since 3 &gt;=
        /// 3 the order is ignored. With a limit of 0 or less, the first call ignores it.
        /// </summary>
        public static void IncreaseAttemptsCount(this IOrder order)
        {
            var autoClosingData = Storage.GetData(order.Id);
            if (autoClosingData != null)
            {
                autoClosingData.AttemptsCount++;
                if(autoClosingData.AttemptsCount >= MaxAttemptsCount)
                {
                    Ignore(order);
                }
            }
        }
    }
}
