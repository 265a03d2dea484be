// Stand-in for Resto.Front.Api, the API of iikoFront (the host POS program), which is not served:
// only the members that the plug-in calls, written from its callers. The host stand-in in
// stubs/FrontHost implements the services and hands them in through PluginContext.
using System;
using System.Globalization;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Empty in this stub, unlike Resto.Front.Api, where this interface declares the methods a
    /// payment system implements.
    /// </summary>
    public interface IPaymentProcessor
    {
    }

    /// <summary>
    /// Empty here too, unlike the real interface, which declares the callbacks a cheque task
    /// processor implements.
    /// </summary>
    public interface IChequeTaskProcessor
    {
    }

    public interface IOperationService
    {
        Terminal GetHostTerminal();
        TerminalsGroup GetHostTerminalsGroup();
        Guid? GetHostAgentId();
        DeliverySettings GetHostDeliverySettings();
        Restaurant GetHostRestaurant();
        TerminalSettings GetHostTerminalSettings();
        void AddErrorMessage(string message);
        void AddWarningMessage(string message);
        void AddNotificationMessage(string message);
    }

    public interface IPluginIntegrationService
    {
        string GetApplicationVersion();
        string GetConfigsDirectoryPath();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public class Terminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class DeliverySettings
    {
        public bool BeepOnDeliveriesUpdate { get; set; }
        public TimeSpan DefaultDeliveryDuration { get; set; }
        public TimeSpan DefaultSelfServiceDeliveryDuration { get; set; }
    }

    public class Restaurant
    {
        public string AccountingReasonCode { get; set; }
        public string Address { get; set; }
        public string CompanyName { get; set; }
        public string CrmId { get; set; }
        public string DepartmentCode { get; set; }
        public Guid DepartmentId { get; set; }
        public bool DisplayRelativeNumberOfModifiers { get; set; }
        public string IikoUid { get; set; }
        public bool IsRoundingDownOrderSum { get; set; }
        public bool IsRoundingPricePerUnit { get; set; }
        public string LegalAddress { get; set; }
        public string LegalName { get; set; }
        public string Name { get; set; }
        public string RegistrationNumber { get; set; }
        public string TaxId { get; set; }
        public bool UsePersonalRoles { get; set; }
    }

    public class TerminalSettings
    {
        public Guid Id { get; set; }
        public CultureInfo Culture { get; set; }
        public bool IsMainTerminal { get; set; }
        public CultureInfo UICulture { get; set; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}
