/*
 * Supplies the plugin-specific hooks the SDK builder uses. GetTags gives log tags, Configuration
 * adds the cache and terminal-service registrations, and Run and Stop are empty.
 */
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.App.Services.RemoteTerminal;
using Plugin.Sdk.Services;

namespace Plugin
{
    public class FrontPlugin : Sdk.Interfaces.IFrontPlugin
    {
        /// <summary>
        /// Resolves the plugin configuration and reads it on every call. OrganizationKey is
        /// returned as the only tag.
        /// </summary>
        public Dictionary<string, string> GetTags(IComponentContext context)
        {
            var pluginConfigurationService = context.Resolve<BaseConfigurationService<SystemPluginConfig>>();
            var config = pluginConfigurationService.Get();

            return new Dictionary<string, string>
            {
                {"OrganizationKey", config.OrganizationKey}
            };
        }

        public void Configuration(ContainerBuilder builder)
        {
            builder.Register(context => new CachingService())
                .As<IAppCache>()
                .SingleInstance();

            // Registered as a single instance, so all handlers share one message stream and one
            // broker connection. The connection attempt starts when the service is first resolved.
            builder
                .RegisterType<TerminalService>()
                .As<ITerminalService>()
                .SingleInstance();
        }

        public void Run(IContainer container, CompositeDisposable subscription)
        {
        }

        public void Stop(IContainer container)
        {
        }
    }
}
