// Stand-in for the host CMS: the container over LightInject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LightInject;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Registers services with a LightInject container and gets them from it.
    /// </summary>
    public class LightInjectContainer : IRegister, IFactory, IDisposable
    {
        private bool _disposed;

        public LightInjectContainer()
        {
            Container = new ServiceContainer(new ContainerOptions { EnablePropertyInjection = false, EnableVariance = false });
            // a scope (an HTTP request) follows the request through its async calls
            Container.ScopeManagerProvider = new PerLogicalCallContextScopeManagerProvider();
            Container.ConstructorSelector = new NotObsoleteConstructorSelector(Container);
            Container.RegisterInstance<IFactory>(this);
        }

        /// <summary>
        /// The LightInject container.
        /// </summary>
        public ServiceContainer Container { get; }

        public void Register(Type serviceType, Lifetime lifetime = Lifetime.Transient)
            => Container.Register(serviceType, serviceType, GetLifetime(lifetime));

        public void Register(Type serviceType, Type implementingType, Lifetime lifetime = Lifetime.Transient)
            => Container.Register(serviceType, implementingType, GetLifetime(lifetime));

        public void Register<TService>(Func<IFactory, TService> factory, Lifetime lifetime = Lifetime.Transient)
            where TService : class
            => Container.Register(f => factory(this), GetLifetime(lifetime));

        public void RegisterInstance(Type serviceType, object instance)
            => Container.RegisterInstance(serviceType, instance);

        public object GetInstance(Type type) => Container.GetInstance(type);

        public object TryGetInstance(Type type) => Container.TryGetInstance(type);

        public IEnumerable<object> GetAllInstances(Type serviceType) => Container.GetAllInstances(serviceType);

        public TService GetInstance<TService>() => (TService) Container.GetInstance(typeof(TService));

        public TService TryGetInstance<TService>()
            where TService : class
            => (TService) Container.TryGetInstance(typeof(TService));

        public IEnumerable<TService> GetAllInstances<TService>() => Container.GetAllInstances(typeof(TService)).Cast<TService>();

        public IDisposable BeginScope() => Container.BeginScope();

        public void Dispose()
        {
            // the container disposes of its registered instances, this one (registered as IFactory) included
            if (_disposed)
                return;
            _disposed = true;
            Container.Dispose();
        }

        /// <summary>
        /// Umbraco's container also maps a Scope lifetime, but this stub's switch handles only
        /// Transient, Request and Singleton.
        /// </summary>
        private static ILifetime GetLifetime(Lifetime lifetime)
        {
            switch (lifetime)
            {
                case Lifetime.Transient:
                    return null;
                case Lifetime.Request:
                    return new PerRequestLifetime();
                case Lifetime.Singleton:
                    return new PerContainerLifetime();
                default:
                    throw new NotSupportedException($"Lifetime {lifetime} is not supported.");
            }
        }

        /// <summary>
        /// One instance per scope (HTTP request); outside of any request, a new instance each time.
        /// </summary>
        private class PerRequestLifetime : ILifetime, ICloneableLifeTime
        {
            private readonly Dictionary<Scope, object> _instances = new Dictionary<Scope, object>();

            /// <summary>
            /// Umbraco maps Request to LightInject's PerRequestLifeTime, which builds a new
            /// instance on every call and only tracks disposables in the scope. This stub instead
            /// keeps one instance per scope and builds a new one on each call when there is no
            /// scope.
            /// </summary>
            public object GetInstance(Func<object> createInstance, Scope scope)
            {
                if (scope == null)
                    return createInstance();

                lock (_instances)
                {
                    if (_instances.TryGetValue(scope, out var instance))
                        return instance;

                    instance = createInstance();
                    _instances[scope] = instance;
                    if (instance is IDisposable disposable)
                        scope.TrackInstance(disposable);
                    scope.Completed += (sender, args) =>
                    {
                        lock (_instances) _instances.Remove(scope);
                    };
                    return instance;
                }
            }

            public ILifetime Clone() => new PerRequestLifetime();
        }

        /// <summary>
        /// Builds a class through its public constructor with the most parameters that the container can all
        /// provide, passing over [Obsolete] constructors unless there is no other.
        /// </summary>
        private class NotObsoleteConstructorSelector : IConstructorSelector
        {
            private readonly ServiceContainer _container;

            public NotObsoleteConstructorSelector(ServiceContainer container) => _container = container;

            public ConstructorInfo Execute(Type implementingType)
            {
                var constructors = implementingType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
                if (constructors.Length == 0)
                    throw new InvalidOperationException($"Type {implementingType.FullName} has no public constructor.");

                var current = constructors.Where(x => x.GetCustomAttribute<ObsoleteAttribute>() == null).ToArray();
                if (current.Length == 0)
                    current = constructors;

                var ordered = current.OrderByDescending(x => x.GetParameters().Length).ToArray();
                // When no constructor has parameters that can all be resolved, this stub returns
                // the one with the most parameters, whereas LightInject's default selector throws.
                return ordered.FirstOrDefault(x => x.GetParameters().All(CanResolve)) ?? ordered[0];
            }

            private bool CanResolve(ParameterInfo parameter)
            {
                var type = parameter.ParameterType;
                if (_container.CanGetInstance(type, string.Empty))
                    return true;
                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    if (definition == typeof(IEnumerable<>) || definition == typeof(Lazy<>) || definition == typeof(Func<>))
                        return true;
                }

                return false;
            }
        }
    }
}
