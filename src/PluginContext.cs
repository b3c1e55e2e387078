using LazyCache;
using Ninject;
using Plugin.AutoClosing.App.DependencyInjection.Modules;
using Plugin.AutoClosing.App.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;
using System.IO;
using Ninject.Modules;

namespace Plugin.AutoClosing
{
	/// <summary>
	/// Static access point for host services. Each service property calls the Ninject kernel on
	/// every read and keeps no instance itself.
	/// </summary>
	public static class PluginContext
	{
		private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());

		public static IKernel Kernel => Controller.Kernel;

		public static ILog Logger => Kernel.Get<ILog>();

		public static IAppCache AppCache => Kernel.Get<IAppCache>();

		public static ICredentials Credentials => Kernel.Get<ICredentials>();

		public static IServiceProvider Services => Kernel.Get<IServiceProvider>();

		public static ILicensingService Licensing => Kernel.Get<ILicensingService>();

		public static IOperationService Operations => Kernel.Get<IOperationService>();

		public static INotificationService Notifications => Kernel.Get<INotificationService>();

		public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();

		/// <summary>
		/// Assigned by Initialize and null until then or without Settings.json, which
		/// ConfigContainsError reports as a missing config.
		/// </summary>
		public static Settings PluginConfig { get; set; }


		public static void ResetModule()
		{
			Controller.ResetModule();
		}

		public static void SetModule(NinjectModule module)
		{
			Controller.SetModule(module);
		}

		/// <summary>
		/// Reads PluginConfig from Settings.json in the configs directory; without the file it
		/// stays null.
		/// </summary>
		public static void Initialize()
		{
			var fileName = Path.Combine(Integration.GetConfigsDirectoryPath(), "Settings.json");
			PluginConfig = File.Exists(fileName) ? File.ReadAllText(fileName).FromJson<Settings>() : null;
		}
	}
}
