/*
 * Wires live editing into the site when the deploy cloud configuration enables it. Initialize
 * hooks Umbraco's OWIN startup so that a SignalR endpoint is mapped at /umbraco/liveedit-signalr,
 * and starts an EventSubscriber that broadcasts backoffice changes through it. The endpoint uses a
 * dependency resolver that wraps the global one and substitutes a transport manager that refuses
 * forever frame and long polling. LiveEditComposer registers the component for Run level, after
 * DeployComposer.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Transports;
using Microsoft.Owin.Cors;
using Owin;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Web;
using IAppBuilder = Owin.IAppBuilder;

namespace Umbraco.Deploy.Cloud.LiveEditing
{
    public sealed class LiveEditComponent : IComponent
    {
        private readonly IDeployCloudConfig _cloudConfig;
        private readonly ServiceContext _services;
        private readonly ILogger _logger;
        private EventSubscriber _subscriber;

        public LiveEditComponent(IDeployCloudConfig cloudConfig, ServiceContext services, ILogger logger)
        {
            _cloudConfig = cloudConfig;
            _services = services;
            _logger = logger;
        }

        public void Initialize()
        {
            // When live editing is disabled, the endpoint is not mapped, no events are subscribed
            // and the subscriber stays null.
            if (!_cloudConfig.LiveEditingEnabled) return;

            // The endpoint is added only if OWIN startup raises MiddlewareConfigured after this
            // handler is attached.
            UmbracoDefaultOwinStartup.MiddlewareConfigured += UmbracoDefaultOwinStartup_MiddlewareConfigured;

            _subscriber = new EventSubscriber(_services, _logger);
            _subscriber.Initialize();
        }

        public void Terminate()
        {
        }

        private void UmbracoDefaultOwinStartup_MiddlewareConfigured(object sender, OwinMiddlewareConfiguredEventArgs e)
        {
            // Map confines both CORS and SignalR to requests under this path, leaving the rest of
            // the pipeline unchanged.
            e.AppBuilder.Map("/umbraco/liveedit-signalr", map =>
            {
                // Enable CORS, for the VDir or sub domain scenario
                map.UseCors(CorsOptions.AllowAll);

                // Now set the SignalR hub configuration
                map.RunSignalR(new HubConfiguration
                {
                    // Rejects the long polling and forever frame transports.
                    Resolver = new OnlyWebSocketsDependencyResolver(GlobalHost.DependencyResolver)
                });
            });
        }

        /// <summary>
        /// Wraps SignalR's dependency resolver. Only GetService behaves differently, replacing any
        /// ITransportManager it returns, while GetServices, Register and Dispose go straight to the
        /// inner resolver.
        /// </summary>
        private class OnlyWebSocketsDependencyResolver : IDependencyResolver
        {
            private readonly IDependencyResolver _inner;
            private OnlyWebSocketsTransportManager _transportManager;

            public OnlyWebSocketsDependencyResolver(IDependencyResolver inner)
            {
                if (inner == null) { throw new ArgumentNullException(nameof(inner)); }

                _inner = inner;
            }

            public void Dispose()
            {
                _inner.Dispose();
            }

            public object GetService(Type serviceType)
            {
                var service = _inner.GetService(serviceType);
                if (service is ITransportManager transportManager)
                {
                    // The wrapper is created from the first transport manager seen and reused
                    // afterwards, so every later request gets that same wrapper.
                    if (_transportManager == null)
                    {
                        _transportManager = new OnlyWebSocketsTransportManager(transportManager);
                    }

                    return _transportManager;
                }

                return service;
            }

            public System.Collections.Generic.IEnumerable<object> GetServices(Type serviceType)
            {
                return _inner.GetServices(serviceType);
            }

            public void Register(Type serviceType, Func<object> activator)
            {
                _inner.Register(serviceType, activator);
            }

            public void Register(Type serviceType, System.Collections.Generic.IEnumerable<Func<object>> activators)
            {
                _inner.Register(serviceType, activators);
            }
        }

        /// <summary>
        /// Filters transport names only; GetTransport does no filtering of its own and returns
        /// whatever the inner manager picks.
        /// </summary>
        private class OnlyWebSocketsTransportManager : ITransportManager
        {
            private static readonly string[] Dissallowed = new string[]
            {
            "foreverFrame",
            "longpolling"
            };
            private readonly ITransportManager _inner;

            public OnlyWebSocketsTransportManager(ITransportManager inner)
            {
                if (inner == null) { throw new ArgumentNullException(nameof(inner)); }

                _inner = inner;
            }

            public ITransport GetTransport(Microsoft.AspNet.SignalR.Hosting.HostContext hostContext)
            {
                return _inner.GetTransport(hostContext);
            }

            public bool SupportsTransport(string transportName)
            {
                // The match ignores case, so "LongPolling" or "foreverframe" returns false, while
                // "webSockets" is not listed and is answered by the inner manager.
                if (Array.Exists(Dissallowed, t => StringComparer.OrdinalIgnoreCase.Equals(t, transportName)))
                {
                    return false;
                }

                return _inner.SupportsTransport(transportName);
            }
        }
    }

    /// <summary>
    /// Registers LiveEditComponent only when the runtime reaches Run level, and composes it after
    /// DeployComposer.
    /// </summary>
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    public sealed class LiveEditComposer : ComponentComposer<LiveEditComponent>
    { }
}
