using System;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides extension methods for the <see cref="ServiceContext"/> class.
    /// </summary>
    public static class ServiceContextExtensions
    {
        /// <summary>
        /// Gets a service from the service context.
        /// </summary>
        /// <typeparam name="TService">The service type.</typeparam>
        /// <param name="serviceContext">The service context.</param>
        /// <param name="serviceGetter">A service getter.</param>
        /// <exception cref="ArgumentException">The ServiceContext does not provide the requested service.</exception>
        /// <remarks>
        /// <para>In Umbraco v7, some services may not be available via the service context, because they
        /// are available only through a class attribute, not cross-dll accessible as property. This method
        /// uses a service getter (eg context => context.SomeService) to catch corresponding errors, and
        /// always throw the same exception on failure.</para>
        /// <para>We need this in our Deploy extensions, because the Umbraco core contains code such as
        /// <code>public SomeService SomeService => _factory.GetInstance&lt;SomeService&gt;();</code></para>
        /// <para>but we cannot access the factory.</para>
        /// </remarks>
        public static void EnsureService<TService>(this ServiceContext serviceContext, Func<ServiceContext, TService> serviceGetter)
        {
            TService service;
            try
            {
                // The getter may throw instead of returning null when the service cannot be
                // resolved, so both outcomes are handled the same way.
                service = serviceGetter(serviceContext);
            }
            catch
            {
                // Any exception counts as "not available" and is replaced by the single
                // ArgumentException below.
                service = default;
            }

            // For value-type services the default is never null, so this check can only fail for
            // reference types.
            if (service == null)
                throw new ArgumentException("ServiceContext does not provide an implementation of " + typeof(TService).Name, nameof(serviceContext));
        }
    }
}
