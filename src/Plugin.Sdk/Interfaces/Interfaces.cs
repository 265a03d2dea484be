using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;

namespace Plugin.Sdk.Interfaces
{
    public interface IFrontPlugin
    {
        Dictionary<string, string> GetTags(IComponentContext context);

        void Configuration(ContainerBuilder builder);

        void Run(IContainer container, CompositeDisposable subscription);

        void Stop(IContainer container);
    }

    public interface IGeneralConstantsService
    {
        string RemoteTerminalUrl { get; }
        string SentryDsn { get; }
        string ElkUrl { get; }
        string ProjectName { get; }
        string ReleaseVersion { get; }
        string ReleaseType { get; }
    }

    /// <summary>A worker: it ends when the plug-in's subscription is disposed.</summary>
    public interface IWorker : IDisposable
    {
    }

    /// <summary>A handler of the host's or the server's events: it ends with the plug-in's subscription.</summary>
    public interface IEventsHandler : IDisposable
    {
    }
}
