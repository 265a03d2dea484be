/*
 * Exposes the plugin's fixed identity and release values, plus endpoints and a PIN that can be
 * overridden through process environment variables.
 */
using System;
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        /// <summary>
        /// A compile-time const, so EntryPoint can use it as an attribute argument.
        /// </summary>
        public const int PluginLicense = 21016318;
        public const string Version = "0.2.1.20";
        public int PluginLicenseModuleId => PluginLicense;

        public string IikoUserPin => Setting("IIKO_USER_PIN", "000000");

        public string ReleaseVersion => Version;
        public string RemoteTerminalUrl => Setting("REMOTE_TERMINAL_URL", "http://203.0.113.10:5341");
        public string SentryDsn => Setting("SENTRY_DSN", "https://SENTRY_PUBLIC_KEY@sentry.vendor.example/20");
        public string ElkUrl => Setting("ELK_URL", "https://elk.vendor.example");
        public string ProjectName => "iiko-sample-system";
        public string ReleaseType => "dev";

        /// <summary>
        /// Reads the environment on every property access. The default is used only when the
        /// variable is missing and the call returns null.
        /// </summary>
        private static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
