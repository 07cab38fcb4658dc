/*
 * Builds one HttpClient whose base address is the Cloud Portal URL resolved for the current
 * environment's Uri, and caches it in a static field so every factory instance shares it. Dispose
 * releases that shared client and clears the field, so the next CreateClient call builds a fresh
 * one.
 */
using System;
using System.Net.Http;
using Umbraco.Deploy.Cloud.Configuration;
using Umbraco.Deploy.Environments;
using Umbraco.Core.Logging;

namespace Umbraco.Deploy.Cloud.CloudPortal.Communication
{
    /// <summary>
    /// Creates an <see cref="HttpClient"/> that can contact servers in the Cloud Portal environment
    /// </summary>
    /// <remarks>Maintains state - singleton (-; and also is disposable ;-(</remarks>
    public class CloudPortalHttpClientFactory : IDisposable, ICloudPortalHttpClientFactory
    {
        private readonly ILogger _logger;
        private readonly IResolvePortalUrl _portalUrlResolver;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;

        /// <summary>
        /// Because this field is static, the cached client outlives any single factory instance,
        /// and Dispose on one instance affects all of them.
        /// </summary>
        private static HttpClient _client;

        public CloudPortalHttpClientFactory(ILogger logger, IResolvePortalUrl portalUrlResolver, ICurrentEnvironmentInfo currentEnvironmentInfo)
        {
            _logger = logger;
            _portalUrlResolver = portalUrlResolver;
            _currentEnvironmentInfo = currentEnvironmentInfo;
        }

        /// <summary>
        /// Gets an <see cref="HttpClient"/> with pre-configured Cloud Portal base address.
        /// </summary>
        public HttpClient CreateClient()
        {
            // A cached client is returned before the hosted check, so the exception below can only
            // occur while no client has been created yet.
            if (_client != null) return _client;

            if (_currentEnvironmentInfo.IsRunningHosted is false)
                throw new InvalidOperationException("Umbraco Deploy cannot execute with the current configuration in a local environment");

            var portalBaseAddress = _portalUrlResolver.ResolvePortalUrl(_currentEnvironmentInfo.Uri.ToString());
            _logger.Info<CloudPortalHttpClientFactory>("Portal Url is: " + portalBaseAddress);

            _client = new HttpClient
            {
                BaseAddress = new Uri(portalBaseAddress)
            };

            return _client;
        }

        public void Dispose()
        {
            if (_client == null) return;
            _client.Dispose();
            _client = null;
        }
    }
}
