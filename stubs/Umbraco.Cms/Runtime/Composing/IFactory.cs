// Stand-in for the host CMS: getting services from the built container.
using System;
using System.Collections.Generic;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Creates and returns the registered services.
    /// </summary>
    public interface IFactory
    {
        /// <summary>
        /// Gets an instance of a service; throws when it cannot be built.
        /// </summary>
        object GetInstance(Type type);

        /// <summary>
        /// Gets an instance of a service, or null when it is not registered.
        /// </summary>
        object TryGetInstance(Type type);

        /// <summary>
        /// Gets an instance of every registration of a service.
        /// </summary>
        IEnumerable<object> GetAllInstances(Type serviceType);

        TService GetInstance<TService>();

        TService TryGetInstance<TService>()
            where TService : class;

        IEnumerable<TService> GetAllInstances<TService>();

        /// <summary>
        /// Begins a scope (one HTTP request): services of lifetime <see cref="Lifetime.Request"/> live until it is
        /// disposed.
        /// </summary>
        IDisposable BeginScope();
    }
}
