// Stand-in for iikoFront, the POS program that loads this plug-in; it is not rebuilt, and this does its part and no more:
// it gives Resto.Front.Api's PluginContext its services, with the terminal's data from settings (environment variables),
// prints the front's messages and the host log, creates EntryPoint and disposes it at stop. iikoFront checks the licence
// of the module in [PluginLicenseModuleId] before it loads a plug-in; that check is not reproduced here: this host starts
// the plug-in as iikoFront does once its check has passed.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reactive.Disposables;
using Resto.Front.Api;

namespace FrontHost
{
    public sealed class Host : IOperationService, IPluginIntegrationService, ILog, IDisposable
    {
        public Terminal Terminal { get; set; } = new Terminal
        {
            Id = Guid.Parse(Setting("TERMINAL_ID", "11111111-1111-1111-1111-111111111111")),
            Name = Setting("TERMINAL_NAME", "Front 1")
        };

        public TerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup
        {
            Id = Guid.Parse(Setting("TERMINALS_GROUP_ID", "22222222-2222-2222-2222-222222222222")),
            Name = Setting("TERMINALS_GROUP_NAME", "Hall")
        };

        public Restaurant Restaurant { get; set; } = new Restaurant { Name = Setting("RESTAURANT_NAME", "Sample restaurant") };

        public string ConfigsDirectory { get; set; } = Setting("CONFIGS_DIR", "configs");

        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public Plugin.EntryPoint EntryPoint { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(ConfigsDirectory);
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Integration = this;
            EntryPoint = new Plugin.EntryPoint();
        }

        public void Dispose()
        {
            EntryPoint?.Dispose();
        }

        public Terminal GetHostTerminal() => Terminal;

        public TerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public Guid? GetHostAgentId() => null;

        public DeliverySettings GetHostDeliverySettings() => new DeliverySettings();

        public Restaurant GetHostRestaurant() => Restaurant;

        public TerminalSettings GetHostTerminalSettings() => new TerminalSettings
        {
            Id = Terminal.Id,
            Culture = CultureInfo.CurrentCulture,
            IsMainTerminal = true,
            UICulture = CultureInfo.CurrentUICulture
        };

        public void AddErrorMessage(string message) => Print("Front error message: " + message);

        public void AddWarningMessage(string message) => Print("Front warning message: " + message);

        public void AddNotificationMessage(string message) => Print("Front notification: " + message);

        public string GetApplicationVersion() => Setting("FRONT_VERSION", "8.0.0");

        public string GetConfigsDirectoryPath() => Path.GetFullPath(ConfigsDirectory);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Register(paymentProcessor);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Register(chequeTaskProcessor);

        public void Info(string message) => Print("Host log INFO: " + message);

        public void Warn(string message) => Print("Host log WARN: " + message);

        public void Error(string message, Exception exception) => Print($"Host log ERROR: {message} {exception}");

        private IDisposable Register(object processor)
        {
            Print("Registered " + processor);
            return Disposable.Create(() => Print("Unregistered " + processor));
        }

        private void Print(string line)
        {
            Lines.Enqueue(line);
            Console.WriteLine(line);
        }

        private static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
