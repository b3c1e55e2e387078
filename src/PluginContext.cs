using LazyCache;
using Ninject;
using Plugin.AutoClosing.App.DependencyInjection.Modules;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;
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
		/// Assigned from outside and null until then, which ConfigContainsError reports as a
		/// missing config.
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

		public static void Initialize()
		{

		}
	}
}
