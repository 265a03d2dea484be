/*
 * Steps run on a built Autofac container, each returning the container for chaining. They hand it
 * to a locator, eagerly resolve every component whose class carries PrecreationAttribute, and
 * start the plug-in with the shared CompositeDisposable.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;

namespace Plugin.Sdk.Extensions.Container
{
    public static class ContainerExtensions
    {
        public static IContainer SetContainerToLocator(this IContainer container, Action<IContainer> setContainer)
        {
            setContainer(container);
            return container;
        }

        public static IContainer CreateAllWithPrecreationAttribute(this IContainer container)
        {
            // Only an attribute declared on the class itself counts, since inherit is false. For
            // each marked registration, OrderBy puts the class's own type first when it is a
            // service, and otherwise takes the first typed service. Distinct keeps a type from
            // being resolved twice.
            var types = container.ComponentRegistry.Registrations
                .Where(registration => registration.Activator.LimitType.IsDefined(typeof(PrecreationAttribute), false))
                .Select(registration => registration.Services.OfType<TypedService>()
                    .Select(service => service.ServiceType)
                    .OrderBy(type => type != registration.Activator.LimitType)
                    .First())
                .Distinct()
                .ToList();
            foreach (var type in types)
            {
                container.Resolve(type);
            }

            return container;
        }

        public static IContainer RunPlugin(this IContainer container, IFrontPlugin frontPlugin,
            CompositeDisposable subscription)
        {
            frontPlugin.Run(container, subscription);
            return container;
        }
    }
}
