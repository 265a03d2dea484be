/*
 * The host-facing plugin class. Its constructor builds the Autofac container through a chain of
 * SDK builder extensions, then stores the container in PluginContext, instantiates
 * Precreation-marked types and runs the plugin. The CompositeDisposable is shared with the
 * registration steps and released in Dispose. Dispose stops the plugin, then disposes the
 * container and the subscriptions, and finally closes the global logger.
 */
using System;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Plugin.App.Services;
using Plugin.Sdk.Extensions.Builder;
using Plugin.Sdk.Extensions.Container;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Serilog;
using IFrontPlugin = Resto.Front.Api.IFrontPlugin;

namespace Plugin
{
    /// <summary>
    /// Uses the same constant that GeneralConstantsService exposes as PluginLicenseModuleId.
    /// </summary>
    [PluginLicenseModuleId(GeneralConstantsService.PluginLicense)]
    public sealed class EntryPoint : IFrontPlugin, IDisposable
    {
        private readonly IContainer _container;
        private readonly Sdk.Interfaces.IFrontPlugin _frontPlugin;
        private readonly CompositeDisposable _subscription;

        /// <summary>
        /// A failure anywhere in construction is logged to the host log and swallowed. Fields not
        /// yet assigned stay null; for example, _container stays null if Build throws.
        /// </summary>
        public EntryPoint()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                _subscription = new CompositeDisposable();
                _frontPlugin = new FrontPlugin();
                // The builder is assembled in order. GetTags is handed to AddLogger as a delegate,
                // so log tags come from SystemPluginConfig when they are needed. After Build,
                // SetContainerToLocator stores the container in PluginContext before any type is
                // precreated, and RunPlugin comes last.
                _container = new ContainerBuilder()
                    .AddIiko()
                    .AddLogger(() => new LoggerConfiguration(), _frontPlugin.GetTags)
                    .AddAndRegisterWorkers(assembly, _subscription)
                    .AddAndRegisterHandlers(assembly, _subscription)
                    .AddGeneralConstantsService<GeneralConstantsService>()
                    .AddAndRegisterPaymentProcessors(assembly, _subscription)
                    .AddAndRegisterPluginStateHandler(_subscription)
                    .AddAndRegisterChequeTaskProcessor(assembly, _subscription)
                    .RegisterServices(assembly)
                    .AddPluginConfigurations(_frontPlugin)
                    .Build()
                    .SetContainerToLocator(PluginContext.SetContainer)
                    .CreateAllWithPrecreationAttribute()
                    .RunPlugin(_frontPlugin, _subscription);
            }
            catch (Exception e)
            {
                Resto.Front.Api.PluginContext.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Each teardown step has its own try, so a failure in one step never skips the next.
        /// InvalidComObjectException is logged as a warning and any other exception as an error.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _frontPlugin.Stop(_container);
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException e)
            {
                Resto.Front.Api.PluginContext.Log.Warn(e.Message);
            }
            catch (Exception e)
            {
                Resto.Front.Api.PluginContext.Log.Error(e.Message, e);
            }
            try
            {
                _container.Dispose();
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException e)
            {
                Resto.Front.Api.PluginContext.Log.Warn(e.Message);
            }
            catch (Exception e)
            {
                Resto.Front.Api.PluginContext.Log.Error(e.Message, e);
            }
            try
            {
                _subscription.Dispose();
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException e)
            {
                Resto.Front.Api.PluginContext.Log.Warn(e.Message);
            }
            catch (Exception e)
            {
                Resto.Front.Api.PluginContext.Log.Error(e.Message, e);
            }

            // Closes and flushes Serilog's global logger after the container and subscriptions are
            // released.
            Log.CloseAndFlush();
            Resto.Front.Api.PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
