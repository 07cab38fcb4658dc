/*
 * When live editing is enabled in the cloud deploy configuration, this hooks into Umbraco startup
 * to host a SignalR endpoint at /umbraco/liveedit-signalr and start the event subscriber.
 * ApplicationInitialized subscribes to the OWIN middleware-configured event. Its handler maps the
 * path with permissive CORS and a hub configuration whose resolver wraps the global one. That
 * wrapping resolver swaps in a transport manager that refuses forever-frame and long-polling
 * transports and leaves every other transport to the inner manager. The flag is checked in both
 * startup phases, so turning it off skips both the endpoint and the subscriber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Transports;
using Microsoft.Owin.Cors;
using Owin;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Cloud.Config;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud.LiveEditing
{
    public sealed class LiveEditInitializer : ApplicationEventHandler
    {
        protected override void ApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            if (UmbracoConfig.For.UmbracoCloudDeployConfiguration().LiveEditingEnabled == false)
            {
                LogHelper.Debug<LiveEditInitializer>("Skipping initialization of LiveEdit: Disabled in courier.config");
                return;
            }

            // The endpoint is mapped only when the OWIN startup raises this event, so nothing is
            // added to the pipeline while live editing is disabled.
            UmbracoDefaultOwinStartup.MiddlewareConfigured += UmbracoDefaultOwinStartup_MiddlewareConfigured;
        }

        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            if (UmbracoConfig.For.UmbracoCloudDeployConfiguration().LiveEditingEnabled == false)
                return;

            // The flag is checked again here because this override runs separately from
            // ApplicationInitialized; the early return there does not prevent this call.
            EventSubscriber.Initialize(umbracoApplication, applicationContext);
        }

        #region OWIN Startup

        private void UmbracoDefaultOwinStartup_MiddlewareConfigured(object sender, OwinMiddlewareConfiguredEventArgs e)
        {
            // Map branches the pipeline, so CORS and SignalR apply only to requests under this
            // path and leave the rest of the site untouched.
            e.AppBuilder.Map("/umbraco/liveedit-signalr", map =>
            {
                // AllowAll lets a page from any origin open a connection to this hub endpoint.
                map.UseCors(CorsOptions.AllowAll);
                var config = new HubConfiguration
                {
                    Resolver = new OnlyWebSocketsDependencyResolver(GlobalHost.DependencyResolver),
                };

                map.RunSignalR(config);

            });
        }

        /// <summary>
        /// Decorates a SignalR resolver: every single-service lookup passes through unchanged
        /// except a transport manager, which is replaced by the filtering wrapper.
        /// </summary>
        private class OnlyWebSocketsDependencyResolver : IDependencyResolver
        {
            private readonly IDependencyResolver _inner;
            /// <summary>
            /// Created on the first transport-manager lookup and then reused, so later lookups get
            /// the same wrapper instance.
            /// </summary>
            private OnlyWebSocketsTransportManager _transportManager;

            public OnlyWebSocketsDependencyResolver(IDependencyResolver inner)
            {
                if (inner == null)
                {
                    throw new ArgumentNullException("inner");
                }

                _inner = inner;
            }

            public void Dispose()
            {
                _inner.Dispose();
            }

            public object GetService(Type serviceType)
            {
                var instance = _inner.GetService(serviceType);
                var transportManager = instance as ITransportManager;

                // The match is made on the type of the returned instance, not on serviceType, so
                // any service implementing ITransportManager gets wrapped.
                if (transportManager != null)
                {
                    if (_transportManager == null)
                    {
                        _transportManager = new OnlyWebSocketsTransportManager(transportManager);
                    }

                    return _transportManager;
                }

                return instance;
            }

            /// <summary>
            /// Collections are forwarded unwrapped, so only GetService hands out the filtering
            /// transport manager.
            /// </summary>
            public IEnumerable<object> GetServices(Type serviceType)
            {
                return _inner.GetServices(serviceType);
            }

            public void Register(Type serviceType, Func<object> activator)
            {
                _inner.Register(serviceType, activator);
            }

            public void Register(Type serviceType, IEnumerable<Func<object>> activators)
            {
                _inner.Register(serviceType, activators);
            }
        }

        private class OnlyWebSocketsTransportManager : ITransportManager
        {
            /// <summary>
            /// Compared with OrdinalIgnoreCase, so "longPolling" and "LongPolling" are rejected as
            /// well.
            /// </summary>
            private static readonly string[] Dissallowed = { "foreverFrame", "longpolling" };
            private readonly ITransportManager _inner;

            public OnlyWebSocketsTransportManager(ITransportManager inner)
            {
                if (inner == null)
                {
                    throw new ArgumentNullException("inner");
                }

                _inner = inner;
            }

            public ITransport GetTransport(HostContext hostContext)
            {
                // Forwarded unchanged; the disallowed list applies only in SupportsTransport.
                return _inner.GetTransport(hostContext);
            }

            public bool SupportsTransport(string transportName)
            {
                // For example, "webSockets" passes this check and the inner manager answers, while
                // "longPolling" returns false without asking the inner manager.
                if (Dissallowed.Contains(transportName, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                return _inner.SupportsTransport(transportName);
            }
        }

        #endregion
    }
}
