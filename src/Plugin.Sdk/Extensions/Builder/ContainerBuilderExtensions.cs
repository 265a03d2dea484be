/*
 * Registers the plug-in's parts in an Autofac ContainerBuilder, each method returning the builder
 * so the calls chain. The host's services come from PluginContext as external instances, and the
 * logger is built at its first resolve from IGeneralConstantsService and the plug-in's tags.
 * Workers and handlers are singletons that join a shared CompositeDisposable when created. Payment
 * and cheque-task processors are handed to the host in a build callback, and the IDisposable the
 * host returns for each goes into that same CompositeDisposable. Disposing it therefore ends
 * workers, handlers and host registrations together.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Logging;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Sentry;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Elasticsearch;
using IFrontPlugin = Plugin.Sdk.Interfaces.IFrontPlugin;

namespace Plugin.Sdk.Extensions.Builder
{
    public static class ContainerBuilderExtensions
    {
        public static ContainerBuilder AddIiko(this ContainerBuilder builder)
        {
            // The values are read from PluginContext now, at registration, so the host must have
            // filled it first. ExternallyOwned keeps Autofac from disposing the host's services
            // along with the container.
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Integration).As<IPluginIntegrationService>().ExternallyOwned();
            return builder;
        }

        /// <summary>
        /// The plug-in's logger, also Serilog's static one: all events go to ELK, warnings and errors to Sentry,
        /// each with the plug-in's tags.
        /// </summary>
        public static ContainerBuilder AddLogger(this ContainerBuilder builder,
            Func<LoggerConfiguration> createConfiguration,
            Func<IComponentContext, Dictionary<string, string>> getTags)
        {
            // Because of SingleInstance this runs only at the first resolve of ILogger. It
            // resolves IGeneralConstantsService then, so that service must be registered by that
            // time. As a side effect it replaces Serilog's static Log.Logger.
            builder.Register(context =>
                {
                    var constantsService = context.Resolve<IGeneralConstantsService>();
                    var configuration = createConfiguration();
                    var sentryOptions = new SentryOptions
                    {
                        Dsn = constantsService.SentryDsn,
                        Release = constantsService.ReleaseVersion,
                        Environment = constantsService.ReleaseType
                    };
                    // Each tag is added to every Serilog event as a property and to every Sentry
                    // event as a default tag. For example, an OrganizationKey tag appears both as
                    // an ELK field and as a Sentry tag.
                    foreach (var tag in getTags(context))
                    {
                        configuration.Enrich.WithProperty(tag.Key, tag.Value);
                        sentryOptions.DefaultTags[tag.Key] = tag.Value;
                    }

                    // The Sentry sink gets Warning and above only; Elasticsearch gets every level
                    // the configuration lets through. The index is named from ProjectName plus the
                    // event's date, one index per day. A malformed ElkUrl makes new Uri throw, so
                    // resolving ILogger fails.
                    Log.Logger = configuration
                        .WriteTo.Sink(new SentrySink(sentryOptions), LogEventLevel.Warning)
                        .WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(constantsService.ElkUrl))
                        {
                            IndexFormat = constantsService.ProjectName + "-{0:yyyy.MM.dd}"
                        })
                        .CreateLogger();
                    return Log.Logger;
                })
                .As<ILogger>()
                .SingleInstance()
                .ExternallyOwned();
            return builder;
        }

        public static ContainerBuilder AddAndRegisterWorkers(this ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription)
        {
            // Every type in the assembly assignable to IWorker becomes a singleton under its own
            // type and under IWorker. An instance joins subscription only when it is first
            // created, so a worker that is never resolved is never disposed through it.
            return RegisterEndedWith<IWorker>(builder, assembly, subscription);
        }

        public static ContainerBuilder AddAndRegisterHandlers(this ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription)
        {
            return RegisterEndedWith<IEventsHandler>(builder, assembly, subscription);
        }

        public static ContainerBuilder AddGeneralConstantsService<T>(this ContainerBuilder builder)
            where T : IGeneralConstantsService
        {
            builder.RegisterType<T>().As<IGeneralConstantsService>().SingleInstance();
            return builder;
        }

        public static ContainerBuilder AddAndRegisterPaymentProcessors(this ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription)
        {
            // The processors themselves are not added to subscription; what goes in is the
            // IDisposable the host returns for each registration.
            return RegisterWithHost<IPaymentProcessor>(builder, assembly, subscription,
                (integrationService, processor) => integrationService.RegisterPaymentSystem(processor));
        }

        public static ContainerBuilder AddAndRegisterChequeTaskProcessor(this ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription)
        {
            return RegisterWithHost<IChequeTaskProcessor>(builder, assembly, subscription,
                (integrationService, processor) => integrationService.RegisterChequeTaskProcessor(processor));
        }

        public static ContainerBuilder AddAndRegisterPluginStateHandler(this ContainerBuilder builder,
            CompositeDisposable subscription)
        {
            // The callback runs once when the container is built, so ILogger is resolved, and
            // Serilog's static logger set, right then. The logger captured here writes "Plugin
            // stopped" when subscription is disposed.
            builder.RegisterBuildCallback(scope =>
            {
                var logger = scope.Resolve<ILogger>();
                logger.Information("Plugin started");
                subscription.Add(Disposable.Create(() => logger.Information("Plugin stopped")));
            });
            return builder;
        }

        public static ContainerBuilder RegisterServices(this ContainerBuilder builder, Assembly assembly)
        {
            // Each assembly type that closes BaseConfigurationService<> is registered as that
            // closed base type, not as its own class. For example, a service deriving from
            // BaseConfigurationService<FrontInfo> is resolved as
            // BaseConfigurationService<FrontInfo>.
            builder.RegisterAssemblyTypes(assembly)
                .AsClosedTypesOf(typeof(BaseConfigurationService<>))
                .SingleInstance();
            return builder;
        }

        public static ContainerBuilder AddPluginConfigurations(this ContainerBuilder builder, IFrontPlugin frontPlugin)
        {
            // If this runs after the SDK's registrations, a plug-in registration of the same
            // service wins, because Autofac resolves the last one registered.
            frontPlugin.Configuration(builder);
            return builder;
        }

        private static ContainerBuilder RegisterEndedWith<T>(ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription) where T : IDisposable
        {
            // T must be IDisposable so the activated instance can be handed to subscription.
            // ExternallyOwned leaves disposal to subscription alone, so each instance is disposed
            // once.
            builder.RegisterAssemblyTypes(assembly)
                .AssignableTo<T>()
                .AsSelf()
                .As<T>()
                .SingleInstance()
                .ExternallyOwned()
                .OnActivated(args => subscription.Add((IDisposable)args.Instance));
            return builder;
        }

        private static ContainerBuilder RegisterWithHost<T>(ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription, Func<IPluginIntegrationService, T, IDisposable> register)
        {
            builder.RegisterAssemblyTypes(assembly).AssignableTo<T>().As<T>().SingleInstance();
            // Resolving IEnumerable<T> here creates every processor at container build, so a
            // processor whose constructor throws makes the build fail.
            builder.RegisterBuildCallback(scope =>
            {
                var integrationService = scope.Resolve<IPluginIntegrationService>();
                foreach (var processor in scope.Resolve<IEnumerable<T>>())
                {
                    subscription.Add(register(integrationService, processor));
                }
            });
            return builder;
        }
    }
}
