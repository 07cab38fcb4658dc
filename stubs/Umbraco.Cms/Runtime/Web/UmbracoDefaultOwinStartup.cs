// Stand-in for the host CMS: the OWIN start-up, whose event lets components add middleware.
using System;
using Owin;

namespace Umbraco.Web
{
    public static class UmbracoDefaultOwinStartup
    {
        /// <summary>
        /// Raised by the runtime once the components are initialized, with the builder of the pipeline that the host
        /// runs on every request.
        /// </summary>
        public static event EventHandler<OwinMiddlewareConfiguredEventArgs> MiddlewareConfigured;

        internal static void OnMiddlewareConfigured(OwinMiddlewareConfiguredEventArgs args)
            => MiddlewareConfigured?.Invoke(null, args);
    }

    public class OwinMiddlewareConfiguredEventArgs : EventArgs
    {
        public OwinMiddlewareConfiguredEventArgs(IAppBuilder appBuilder) => AppBuilder = appBuilder;

        public IAppBuilder AppBuilder { get; }
    }
}
