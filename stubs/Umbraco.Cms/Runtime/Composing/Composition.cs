// Stand-in for the host CMS: what composers register their services and collections with.
using System;
using System.Collections.Generic;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Collects the registrations of the composers, then builds the container. Registrations are applied in the
    /// order they were made, so that for a service registered more than once the last registration wins.
    /// </summary>
    public class Composition : IRegister
    {
        private readonly List<KeyValuePair<Type, Action<IRegister>>> _registrations = new List<KeyValuePair<Type, Action<IRegister>>>();
        private readonly Dictionary<Type, ICollectionBuilder> _builders = new Dictionary<Type, ICollectionBuilder>();

        public Composition(TypeLoader typeLoader, ILogger logger, IRuntimeState runtimeState, Configs configs)
        {
            TypeLoader = typeLoader;
            Logger = logger;
            RuntimeState = runtimeState;
            Configs = configs;
        }

        /// <summary>
        /// Finds the types of the add-on assemblies.
        /// </summary>
        public TypeLoader TypeLoader { get; }

        public ILogger Logger { get; }

        public IRuntimeState RuntimeState { get; }

        public Configs Configs { get; }

        public void Register(Type serviceType, Lifetime lifetime = Lifetime.Transient)
            => Add(serviceType, register => register.Register(serviceType, lifetime));

        public void Register(Type serviceType, Type implementingType, Lifetime lifetime = Lifetime.Transient)
            => Add(serviceType, register => register.Register(serviceType, implementingType, lifetime));

        public void Register<TService>(Func<IFactory, TService> factory, Lifetime lifetime = Lifetime.Transient)
            where TService : class
            => Add(typeof(TService), register => register.Register(factory, lifetime));

        public void Register<TService, TImplementing>(Lifetime lifetime = Lifetime.Transient)
            where TImplementing : TService
            => Register(typeof(TService), typeof(TImplementing), lifetime);

        public void RegisterInstance(Type serviceType, object instance)
            => Add(serviceType, register => register.RegisterInstance(serviceType, instance));

        /// <summary>
        /// Registers a single instance of a concrete service, replacing any earlier registration.
        /// </summary>
        public void RegisterUnique<TService>()
            => RegisterUnique(typeof(TService), typeof(TService));

        /// <summary>
        /// Registers a single instance of a service, replacing any earlier registration.
        /// </summary>
        public void RegisterUnique<TService, TImplementing>()
            where TImplementing : TService
            => RegisterUnique(typeof(TService), typeof(TImplementing));

        public void RegisterUnique(Type serviceType, Type implementingType)
        {
            RemoveRegistrations(serviceType);
            Register(serviceType, implementingType, Lifetime.Singleton);
        }

        /// <summary>
        /// Registers a single instance of a service, made by <paramref name="factory"/>, replacing any earlier
        /// registration.
        /// </summary>
        public void RegisterUnique<TService>(Func<IFactory, TService> factory)
            where TService : class
        {
            RemoveRegistrations(typeof(TService));
            Register(factory, Lifetime.Singleton);
        }

        /// <summary>
        /// Gets the builder of a collection, creating it the first time.
        /// </summary>
        public TBuilder WithCollectionBuilder<TBuilder>()
            where TBuilder : ICollectionBuilder, new()
        {
            if (_builders.TryGetValue(typeof(TBuilder), out var builder))
                return (TBuilder) builder;

            var created = new TBuilder();
            _builders[typeof(TBuilder)] = created;
            return created;
        }

        /// <summary>
        /// Gets the builder of the components, which the runtime initializes in order once the container is
        /// built.
        /// </summary>
        public ComponentCollectionBuilder Components() => WithCollectionBuilder<ComponentCollectionBuilder>();

        /// <summary>
        /// Applies the registrations and the collection builders to the container, and returns its factory.
        /// </summary>
        public IFactory CreateFactory(LightInjectContainer container)
        {
            foreach (var registration in _registrations)
                registration.Value(container);
            foreach (var builder in _builders.Values)
                builder.RegisterWith(container);
            return container;
        }

        private void Add(Type serviceType, Action<IRegister> registration)
            => _registrations.Add(new KeyValuePair<Type, Action<IRegister>>(serviceType, registration));

        private void RemoveRegistrations(Type serviceType)
            => _registrations.RemoveAll(x => x.Key == serviceType);
    }
}
