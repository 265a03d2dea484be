/*
 * Plug-in config that holds only the organization key.
 */
namespace Plugin.App.Models.Configs
{
    public class SystemPluginConfig
    {
        public string OrganizationKey { get; set; }
    }
}
