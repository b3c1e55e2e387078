using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.AutoClosing.App.Workers
{
	public static class Workers
	{
		/// <summary>
		/// Starts the workers already on the stack, then starts the worker that closes marked
		/// orders and hands it to the stack as well.
		/// </summary>
		public static void Initialize(Stack<IDisposable> subscriptions)
		{
			foreach (var worker in subscriptions.OfType<BaseWorker>())
			{
				worker.Start();
			}

			var closingWorker = new ClosingWorker();
			closingWorker.Start();
			subscriptions.Push(closingWorker);
		}

		/// <summary>
		/// Closes each open order that is marked, active and not closed in the record: pays it
		/// and, for a courier delivery, sets it delivered and closed.
		/// </summary>
		private class ClosingWorker : BaseWorker
		{
			public ClosingWorker() : base("ClosingWorker", TimeSpan.FromSeconds(10), false, PluginContext.Logger) { }

			public override void Elapsed()
			{
				var orders = PluginContext.Operations.GetOrders()
					.Where(order => order.Status != OrderStatus.Closed)
					.Where(order => order.CheckAutoClosing())
					.Where(order => order.IsActive())
					.Where(order => !order.IsClosed())
					.ToList();

				foreach (var order in orders)
				{
					try
					{
						var deliveryOrder = order as IDeliveryOrder;
						if (deliveryOrder?.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
						{
							deliveryOrder.CloseAsCourierDelivery();
						}
						else if (deliveryOrder?.OrderType.OrderServiceType == OrderServiceTypes.DeliveryPickUp)
						{
							deliveryOrder.CloseAsSelfDelivery();
						}
						else
						{
							order.CloseCommonOrder();
						}

						order.SetClosed();
						PluginContext.Logger.InfoFormat("Заказ {0} закрыт", order.Number);
					}
					catch (Exception exception)
					{
						PluginContext.Logger.Error("Ошибка закрытия заказа " + order.Number + ": " + exception.Message, exception);
						// At V2MaxCloseAttemptsCount the order is ignored until the retry button.
						order.IncreaseAttemptsCount();

						if (PluginContext.PluginConfig.Default.V2SendErrorNotification)
						{
							PluginContext.Operations.AddWarningMessage(
								"Не удалось закрыть заказ " + order.Number + ": " + exception.Message,
								Main.PluginName,
								null);
						}
					}
				}
			}
		}
	}
}
