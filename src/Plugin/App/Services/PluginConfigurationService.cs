/*
 * Gives the shared configuration base class the XML file names and a default SystemPluginConfig
 * for the plugin's own settings. Its OrganizationKey is the value FrontPlugin.GetTags reads.
 */
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;

namespace Plugin.App.Services
{
    public sealed class PluginConfigurationService : BaseConfigurationService<SystemPluginConfig>
    {
        public PluginConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache) : base(
            integrationService, appCache, null)
        {
        }

        protected override string BaseConfigFileName => "base.config.xml";

        protected override string ConfigFileName => "config.xml";

        protected override SystemPluginConfig GetDefaultConfig()
        {
            // Only OrganizationKey is set; every other property keeps its type default.
            return new SystemPluginConfig
            {
                OrganizationKey = "base"
            };
        }
    }
}
