/*
 * Extension methods over LightInject containers that enable annotated constructor and property
 * injection plus per-web-request scope, register services with a lifetime type created per call
 * through Activator, and register collection builders once as per-container singletons. They also
 * look up existing registrations by service type and optional name, and resolve instances so that
 * failures pass through the deploy exception helper. RegisterCollectionBuilder depends on
 * GetAvailableService to detect a prior registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LightInject;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.DI
{
    internal static class LightInjectExtensions
    {
        public static void Configure(this LightInject.ServiceContainer container)
        {
            container.EnableAnnotatedConstructorInjection();
            container.EnableAnnotatedPropertyInjection();
            container.EnablePerWebRequestScope();
        }

        public static void Register<TService, TImplementation, TLifetime>(this LightInject.IServiceContainer container)
            where TImplementation : TService
            where TLifetime : LightInject.ILifetime, new()
        {
            // A fresh lifetime object is created for each registration, so separate registrations
            // never share one lifetime instance.
            container.Register<TService, TImplementation>(Activator.CreateInstance<TLifetime>());
        }

        public static void Register<TService, TLifetime>(this LightInject.IServiceContainer container, Func<LightInject.IServiceFactory, TService> factory)
            where TLifetime : LightInject.ILifetime, new()
        {
            container.Register(factory, Activator.CreateInstance<TLifetime>());
        }

        public static void RegisterMany<TService, TLifeTime>(this LightInject.IServiceContainer container, IEnumerable<Type> implementations)
            where TLifeTime : LightInject.ILifetime, new()
        {
            // Each implementation is registered under its full type name, which lets several
            // implementations of TService sit side by side as named registrations.
            foreach (var implementation in implementations)
                container.Register(typeof (TService), implementation, implementation.FullName, Activator.CreateInstance<TLifeTime>());
        }

        public static TBuilder RegisterCollectionBuilder<TBuilder>(this LightInject.IServiceContainer container)
        {
            // GetAvailableService uses SingleOrDefault, so this also throws
            // InvalidOperationException, not this message, when TBuilder already has more than one
            // registration.
            if (container.GetAvailableService<TBuilder>() != null)
                throw new InvalidOperationException("Collection builders should be registered only once.");

            // A per-container lifetime makes the builder a singleton, so the instance returned
            // below is the same one resolved from the container later.
            var lifetime = new LightInject.PerContainerLifetime();
            container.Register<TBuilder>(lifetime);
            return container.GetInstance<TBuilder>();
        }

        public static IEnumerable<LightInject.ServiceRegistration> GetAvailableServices<TService>(this LightInject.IServiceRegistry container)
        {
            var typeofTService = typeof (TService);
            return container.AvailableServices.Where(x => x.ServiceType == typeofTService);
        }

        public static LightInject.ServiceRegistration GetAvailableService<TService>(this LightInject.IServiceRegistry container)
        {
            var typeofTService = typeof (TService);
            // Returns null when nothing matches, but throws when TService has several
            // registrations, for example after RegisterMany with two implementations.
            return container.AvailableServices.SingleOrDefault(x => x.ServiceType == typeofTService);
        }

        public static LightInject.ServiceRegistration GetAvailableService<TService>(this LightInject.IServiceRegistry container, string name)
        {
            var typeofTService = typeof (TService);
            return container.AvailableServices.SingleOrDefault(x => x.ServiceType == typeofTService && x.ServiceName == name);
        }

        /// <summary>
        /// Gets the service instance, and throw proper exceptions.
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="factory"></param>
        /// <returns></returns>
        /// <exception cref="LightInjectException">Occurs when LightInject could not get the service instance.</exception>
        public static TService GetInstanceOrThrow<TService>(this LightInject.IServiceFactory factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            try // see remarks on LightInjectException
            {
                return factory.GetInstance<TService>();
            }
            catch (Exception ex)
            {
                // TryThrow may raise a more specific exception built from ex; if it returns
                // instead, the bare throw rethrows the original with its stack trace intact.
                LightInjectException.TryThrow(ex);
                throw;
            }
        }
    }
}
