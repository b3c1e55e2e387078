/*
 * Reads the current copy of an order from PluginContext.Operations by its id, using Guid.Empty as
 * the id when the order is null.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

using System;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    public static class OrderExtensions
    {
        public static IOrder GetCurrentVersion(this IOrder order) => PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
    }
}
