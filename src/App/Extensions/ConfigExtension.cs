/*
 * Reads the version switch and the V2 order-source rules from Settings. Each source rule is packed
 * in one pipe-separated string, and the parsed list is cached in a static field.
 */
using Plugin.AutoClosing.App.Models.Config;

using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Extensions
{
    internal static class ConfigExtension
    {
        internal static bool UseOrderStatus(this Settings setting)
        {
            // Case and surrounding whitespace are ignored, so " V2 " counts. A null IsUsedVersion
            // gives false.
            return setting.Default.IsUsedVersion?.ToLower().Trim() == "v2";
        }
        /// <summary>
        /// This list is shared across all Settings instances. Once a non-empty list is parsed, it
        /// is returned for the rest of the process, even after the config changes. An empty result
        /// is not cached, so it is parsed again on every call.
        /// </summary>
        private static List<OrderSource> orderSources;
        internal static List<OrderSource> GetSources(this Settings setting)
        {
            if (orderSources?.Count > 0)
            {
                return orderSources;
            }

            var res = new List<OrderSource>();

            foreach (var strOrderSource in setting.Default.V2OrderSources)
            {
                // Needs at least ten fields: a name, then three groups of active flag,
                // balancer-status flag and closure state, for common, pickup and courier orders.
                // Fewer fields throw IndexOutOfRangeException. Flags match only "true" in any
                // case.
                var parts = strOrderSource.Split('|');
                res.Add(new OrderSource
                {
                    Name = parts[0],
                    CloseCommonOrders = new CloseCommonOrders
                    {
                        IsActive = parts[1]?.ToLower() == "true",
                        IsUseBalancerStatuses = parts[2]?.ToLower() == "true",
                        ClosureOrderState = parts[3]
                    },
                    CloseDeliveryPickUpOrders = new CloseCommonOrders
                    {
                        IsActive = parts[4]?.ToLower() == "true",
                        IsUseBalancerStatuses = parts[5]?.ToLower() == "true",
                        ClosureOrderState = parts[6]
                    },
                    CloseDeliveryByCourierOrders = new CloseCommonOrders
                    {
                        IsActive = parts[7]?.ToLower() == "true",
                        IsUseBalancerStatuses = parts[8]?.ToLower() == "true",
                        ClosureOrderState = parts[9]
                    }
                });
            }
            orderSources = res;
            return res;
        }
    }
}
