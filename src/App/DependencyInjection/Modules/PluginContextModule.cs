/*
 * Registers the plugin's Ninject bindings. The cache is a singleton. Log, credentials, operations,
 * notifications, integration and the service provider have no scope, so each resolution reads them
 * again from PluginContext. Plugin settings are served from a cache that is refilled at most once
 * a minute.
 */
using LazyCache;

using Ninject.Modules;

using Plugin.AutoClosing.App.Helpers.Config;
using Plugin.AutoClosing.App.Models.Config;

using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

using System;

using Version = Plugin.AutoClosing.App.Models.Config.Version;

namespace Plugin.AutoClosing.App.DependencyInjection.Modules
{
    public class PluginContextModule: NinjectModule
    {
        public override void Load()
        {
            Bind<IAppCache>().ToMethod(context => { return new CachingService(); }).InSingletonScope();
            Bind<ILog>().ToMethod(context => Resto.Front.Api.PluginContext.Log);
            // With no scope set, every resolution of ICredentials runs a new PIN authentication.
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
            Bind<IServiceProvider>().ToMethod(context => Resto.Front.Api.PluginContext.Services);
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => Resto.Front.Api.PluginContext.Integration);
            // GetOrAdd uses PluginContext.AppCache, not the IAppCache bound above. It keys the
            // loaded config by the text "PluginConfig" and expires it one minute after it was
            // added, so resolutions within that minute share one loaded instance.
            Bind<IPluginConfig>().ToMethod(context => 
                PluginContext.AppCache.GetOrAdd(
                    nameof(PluginConfig),
                    () => new PluginConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));
        }
    }
}
