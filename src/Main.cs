/*
 * Entry point that decides whether the plugin activates and then wires up its handlers, menu
 * button and workers. Run first checks the enabled flag and shuts the plugin down when it is off.
 * It then validates the per-source closing settings, and a config error shows a warning and
 * returns before anything is subscribed. Everything created is pushed onto the caller's
 * subscriptions stack. The plugin-menu button, added only when order statuses are in use, clears
 * the ignore flag on stored orders so they are tried again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Plugin.AutoClosing.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.AutoClosing
{
	public static class Main
	{
		/// <summary>
		/// Used as the title of the config-error warning raised through the operations service.
		/// </summary>
		internal const string PluginName = "Плагин автозакрытие";

		public static void Run(Stack<IDisposable> subscriptions)
		{
			PluginContext.Logger.InfoFormat("Storage directory: {0}\nConfigs directory: {1}\nPlugin config: {2}\n",
								PluginContext.Integration.GetDataStorageDirectoryPath(),
								PluginContext.Integration.GetConfigsDirectoryPath(),
								JsonConvert.SerializeObject(PluginContext.PluginConfig));

			// ConfigIsEnabled treats a failed read as enabled, so a missing config gets past this
			// check and is reported by ConfigContainsError instead.
			if (!ConfigIsEnabled())
			{
				Resto.Front.Api.PluginContext.Shutdown("Not Enabled");
				return;
			}

			if (ConfigContainsError())
			{
				PluginContext.Operations.AddWarningMessage(
					"При чтении конфига обнаружены ошибки",
					PluginName,
					null);
				return;
			}

			subscriptions.Push(new CafeSessionChangeHandler());
			subscriptions.Push(new OrderChangeHandler());
			subscriptions.Push(new TimeChangeHandler());

			// The button exists only under the same condition for which ConfigContainsError
			// validates the sources.
			if (ConfigExtension.UseOrderStatus(PluginContext.PluginConfig))
			{
				subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
					"OrderClose:Повторно закрыть заказы",
					CloseIgnored));
			}

			Workers.Initialize(subscriptions);
		}

		/// <summary>
		/// Menu callback whose view manager and printer are not used. UnignoreData already saves,
		/// and any error is logged rather than passed back to the button handler.
		/// </summary>
		private static void CloseIgnored((IViewManager ViewManager, IReceiptPrinter Printer) tuple)
		{
			PluginContext.Logger.Info("Click close orders button");

			try
			{
				Storage.UnignoreData();
				Storage.Save();
			}
			catch (Exception exception)
			{
				PluginContext.Logger.Error(exception.Message, exception);
			}
		}

		private static bool ConfigIsEnabled()
		{
			try
			{
				// A null PluginConfig or Default throws here and falls through to the true below.
				return PluginContext.PluginConfig.Default.IsEnabled;
			}
			catch (Exception exception)
			{
				PluginContext.Logger.Warn("ConfigIsEnabled error: " + exception.Message);
			}

			return true;
		}

		/// <summary>
		/// Returns true on the first problem found, after logging it, and also when the config is
		/// missing or any step throws. Sources are checked only when UseOrderStatus holds;
		/// otherwise an existing config always passes.
		/// </summary>
		private static bool ConfigContainsError()
		{
			try
			{
				var config = PluginContext.PluginConfig;

				if (config == null)
				{
					PluginContext.Logger.Warn("Не найден конфиг");
					return true;
				}

				if (ConfigExtension.UseOrderStatus(config))
				{
					// Names are grouped after trimming, so "Site" and "Site " count as duplicates,
					// and all null names form one group. The log shows the first name of each
					// group as written.
					var duplicateRecords = ConfigExtension.GetSources(config)
						.GroupBy(x => x.Name?.Trim())
						.Where(x => x.Count() > 1)
						.Select(x => x.First().Name)
						.ToArray();

					if (duplicateRecords.Any())
					{
						PluginContext.Logger.Warn("Ошибка конфига (одинаковые записи OrderSourceName: " + string.Join(", ", duplicateRecords) + ")");
						return true;
					}

					// Each source has three sections checked the same way. An active section needs
					// a non-blank ClosureOrderState, which must be an integer when
					// IsUseBalancerStatuses is set and otherwise the name of a member of that
					// section's enum.
					foreach (var source in ConfigExtension.GetSources(config))
					{
						if (source.CloseCommonOrders.IsActive)
						{
							if (string.IsNullOrWhiteSpace(source.CloseCommonOrders.ClosureOrderState))
							{
								PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
								return true;
							}

							// With balancer statuses, "5" passes and "Bills" fails, since only
							// int.TryParse decides.
							if (source.CloseCommonOrders.IsUseBalancerStatuses)
							{
								if (string.IsNullOrWhiteSpace(source.CloseCommonOrders.ClosureOrderState) || !int.TryParse(source.CloseCommonOrders.ClosureOrderState, out _))
								{
									PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
									return true;
								}
							}
							else
							{
								// A common order cannot be closed into Closed or Deleted. An
								// unknown name also fails, and in both cases the valid OrderStatus
								// members are logged.
								var value = source.CloseCommonOrders.ClosureOrderState.ParseToEnum<OrderStatus>();

								if (value.HasValue)
								{
									if (value == OrderStatus.Closed ||
										value == OrderStatus.Deleted)
									{
										PluginContext.Logger.Warn(string.Format("Source {0} ClosureOrderState невозможно закрыть заказ со статусом {1}", source.Name, value));
										EnumExtensions.PrintEnum<OrderStatus>();
										return true;
									}
								}
								else
								{
									PluginContext.Logger.Warn("Source " + source.Name + " " + source.CloseCommonOrders.ClosureOrderState + " не существует в OrderStatus");
									EnumExtensions.PrintEnum<OrderStatus>();
									return true;
								}
							}
						}

						if (source.CloseDeliveryByCourierOrders.IsActive)
						{
							if (string.IsNullOrWhiteSpace(source.CloseDeliveryByCourierOrders.ClosureOrderState))
							{
								PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
								return true;
							}

							if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses)
							{
								if (!int.TryParse(source.CloseDeliveryByCourierOrders.ClosureOrderState, out _))
								{
									PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
									return true;
								}
							}
							else
							{
								// Courier deliveries reject Cancelled, Unconfirmed and Closed as
								// target states.
								var value = source.CloseDeliveryByCourierOrders.ClosureOrderState.ParseToEnum<DeliveryStatus>();

								if (value.HasValue)
								{
									if (value == DeliveryStatus.Cancelled ||
										value == DeliveryStatus.Unconfirmed ||
										value == DeliveryStatus.Closed)
									{
										PluginContext.Logger.Warn("Source " + source.Name + " при ClosureOrderState=" + source.CloseDeliveryByCourierOrders.ClosureOrderState + " невозможно закрыть заказ");
										EnumExtensions.PrintEnum<DeliveryStatus>();
										return true;
									}
								}
								else
								{
									PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState=" + source.CloseDeliveryByCourierOrders.ClosureOrderState + " не существует в DeliveryStatus");
									EnumExtensions.PrintEnum<DeliveryStatus>();
									return true;
								}
							}
						}

						if (source.CloseDeliveryPickUpOrders.IsActive)
						{
							if (string.IsNullOrWhiteSpace(source.CloseDeliveryPickUpOrders.ClosureOrderState))
							{
								PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
								return true;
							}

							if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses)
							{
								if (!int.TryParse(source.CloseDeliveryPickUpOrders.ClosureOrderState, out _))
								{
									PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
									return true;
								}
							}
							else
							{
								// Pickup orders accept any member that parses, and only an unknown
								// name is an error.
								var value = source.CloseDeliveryPickUpOrders.ClosureOrderState.ParseToEnum<DeliveryPickUpEnum>();

								if (!value.HasValue)
								{
									PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState=" + source.CloseDeliveryPickUpOrders.ClosureOrderState + " не существует в DeliveryPickUpEnum");
									EnumExtensions.PrintEnum<DeliveryPickUpEnum>();
									return true;
								}
							}
						}
					}

				}
			}
			catch (Exception exception)
			{
				// Any exception while reading, such as a section that is null, counts as a config
				// error.
				PluginContext.Logger.Error("Error reading config: " + exception.Message, exception);
				return true;
			}

			return false;
		}

		public static void Stop()
		{
		}
	}

	/// <summary>
	/// Shape of the Default section of Settings.json as read by PluginContext.Initialize. Of these
	/// properties, ConfigIsEnabled reads IsEnabled.
	/// </summary>
	public class MainSettings
	{
		public string IsUsedVersion { get; set; }
		public bool V1DeliverySessionCloseRuleIsActive { get; set; }
		public bool V1DeliverySessionCloseRuleOnWayStatus { get; set; }
		public bool V1DeliverySessionCloseRuleDeliveredStatus { get; set; }
		public bool V1DeliveryStatusCloseRuleIsActive { get; set; }
		public bool V1DeliveryStatusCloseRuleOnWayStatus { get; set; }
		public bool V1DeliveryStatusCloseRuleDeliveredStatus { get; set; }
		public bool V1DeliveryTimeCloseRuleIsActive { get; set; }
		public bool V1DeliveryTimeCloseRuleOnWayStatus { get; set; }
		public bool V1DeliveryTimeCloseRuleDeliveredStatus { get; set; }
		public TimeSpan V1DeliveryTimeCloseRuleTime { get; set; }
		public bool V1SelfDeliverySessionCloseRuleIsActive { get; set; }
		public bool V1SelfDeliverySessionCloseRuleCookingStatus { get; set; }
		public bool V1SelfDeliverySessionCloseRuleCookedStatus { get; set; }
		public bool V1SelfDeliveryStatusCloseRuleIsActive { get; set; }
		public bool V1SelfDeliveryStatusCloseRuleCookingStatus { get; set; }
		public bool V1SelfDeliveryStatusCloseRuleCookedStatus { get; set; }
		public bool V1SelfDeliveryTimeCloseRuleIsActive { get; set; }
		public bool V1SelfDeliveryTimeCloseRuleCookingStatus { get; set; }
		public bool V1SelfDeliveryTimeCloseRuleCookedStatus { get; set; }
		public TimeSpan V1SelfDeliveryTimeCloseRuleTime { get; set; }
		public int V2MaxCloseAttemptsCount { get; set; }
		public bool V2CloseOnClear { get; set; }
		public bool V2CloseOrdersOnOpenSession { get; set; }
		public bool V2SendErrorNotification { get; set; }
		public System.Collections.Specialized.StringCollection V2OrderSources { get; set; }
		public bool IsEnabled { get; set; }
	}

	/// <summary>
	/// Root object of Settings.json, with Default as its only member.
	/// </summary>
	public class Settings
	{
		public MainSettings Default { get; set; }
	}
}
