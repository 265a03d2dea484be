/*
 * Supplies the shared configuration base class with the file names and the default FrontInfo for
 * this record. The default is built from live host data: the host terminal, its terminal group and
 * the application version reported by the integration service.
 */
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services
{
    public sealed class FrontInfoConfigurationService : BaseConfigurationService<FrontInfo>
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IOperationService _operationService;

        public FrontInfoConfigurationService(
            IPluginIntegrationService integrationService,
            IOperationService operationService,
            IAppCache appCache,
            ILogger logger) : base(integrationService, appCache, logger)
        {
            _integrationService = integrationService;
            _operationService = operationService;
        }

        protected override string BaseConfigFileName => "base.front_info.xml";

        protected override string ConfigFileName => "front_info.xml";

        /// <summary>
        /// Reads the host terminal and group on every call, so the default matches the terminal the
        /// plugin runs on. Any exception from these operation-service calls reaches the caller.
        /// </summary>
        protected override FrontInfo GetDefaultConfig()
        {
            var terminal = _operationService.GetHostTerminal();
            var terminalsGroup = _operationService.GetHostTerminalsGroup();

            return new FrontInfo
            {
                Version = _integrationService.GetApplicationVersion(),
                TerminalId = terminal.Id,
                TerminalName = terminal.Name,
                TerminalsGroupId = terminalsGroup.Id,
                TerminalsGroupName = terminalsGroup.Name
            };
        }
    }
}
