/*
 * Periodic job that snapshots the host terminal, its terminal group and the application version
 * into a FrontInfo and stores it through the FrontInfo configuration service. The record stored
 * therefore follows later changes, such as a renamed terminal or an upgraded application. The
 * constructor starts the worker itself, and the Precreation mark lets the container setup in
 * EntryPoint instantiate it without any other component resolving it.
 */
using System;
using Awesome.Worker.Base;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SaveFrontInfoWorker : BaseWorker, IWorker
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IOperationService _operationService;
        private readonly BaseConfigurationService<FrontInfo> _frontInfoService;

        public SaveFrontInfoWorker(ILogger logger,
            IPluginIntegrationService integrationService,
            IOperationService operationService,
            BaseConfigurationService<FrontInfo> frontInfoService)
            : base("SaveFrontInfoWorker", TimeSpan.FromHours(1), false, logger)
        {
            _integrationService = integrationService;
            _operationService = operationService;
            _frontInfoService = frontInfoService;
            // Start runs inside the constructor, so creating the worker also starts its schedule.
            Start();
        }

        /// <summary>
        /// Any failure, whether reading host data or saving, is caught and logged through the base
        /// class Logger. No exception leaves Elapsed.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                var terminal = _operationService.GetHostTerminal();
                var terminalsGroup = _operationService.GetHostTerminalsGroup();

                // Writes the same five fields that FrontInfoConfigurationService uses for its
                // default, so the saved record and the default have the same shape.
                _frontInfoService.Save(new FrontInfo
                {
                    Version = _integrationService.GetApplicationVersion(),
                    TerminalId = terminal.Id,
                    TerminalName = terminal.Name,
                    TerminalsGroupId = terminalsGroup.Id,
                    TerminalsGroupName = terminalsGroup.Name
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }
    }
}
