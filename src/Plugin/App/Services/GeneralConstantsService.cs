using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        public const int PluginLicense = 21016318;
        public const string Version = "0.2.1.20";
        public int PluginLicenseModuleId => PluginLicense;

        public string IikoUserPin => "000000";

        public string ReleaseVersion => Version;
        public string SentryDsn => "https://SENTRY_PUBLIC_KEY@sentry.vendor.example/20";
        public string ElkUrl => "https://elk.vendor.example";
        public string ProjectName => "iiko-sample-system";
        public string ReleaseType => "dev";
    }
}
