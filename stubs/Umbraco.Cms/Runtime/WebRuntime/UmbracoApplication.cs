// Stand-in for the host CMS: the HTTP application of the site (Global.asax).
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Microsoft.Owin;
using Umbraco.Core.Composing;
using Umbraco.Web.Runtime;

namespace Umbraco.Web
{
    /// <summary>
    /// Boots the runtime when the site starts and terminates it when the site ends; on every request it opens a
    /// CMS context, runs the OWIN pipeline (which authenticates the request), and hands the requests of the API
    /// routes and of the surface controllers' routes to their controllers.
    /// </summary>
    public class UmbracoApplication : HttpApplication
    {
        private const string ContextKey = "Umbraco.Web.Runtime.UmbracoContext";
        private const string PipelineEndKey = "Umbraco.Web.Runtime.PipelineEnd";

        private static readonly object Locker = new object();
        private static UmbracoRuntime _runtime;
        private static ApiDispatcher _dispatcher;
        private static SurfaceDispatcher _surfaceDispatcher;
        private static Exception _bootFailure;

        /// <summary>
        /// The booted runtime of the site.
        /// </summary>
        public static UmbracoRuntime Runtime => _runtime;

        protected void Application_Start(object sender, EventArgs e)
        {
            lock (Locker)
            {
                if (_runtime != null)
                    return;
                if (_bootFailure != null)
                    return;
                var runtime = new UmbracoRuntime();
                try
                {
                    runtime.Boot(HttpRuntime.BinDirectory, PipelineEnd);
                }
                catch (Exception exception)
                {
                    // the runtime has logged it; every request answers with it
                    _bootFailure = exception;
                    return;
                }
                _dispatcher = new ApiDispatcher(runtime.HttpConfiguration, runtime.Factory);
                _surfaceDispatcher = new SurfaceDispatcher(runtime.Factory, runtime.SurfaceControllerTypes);
                _runtime = runtime;
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            lock (Locker)
            {
                _dispatcher?.Dispose();
                _dispatcher = null;
                _surfaceDispatcher = null;
                _runtime?.Terminate();
                _runtime = null;
            }
        }

        public override void Init()
        {
            base.Init();
            BeginRequest += OnBeginRequest;
            AuthenticateRequest += OnAuthenticateRequest;
            PostAuthenticateRequest += OnPostAuthenticateRequest;
            EndRequest += OnEndRequest;
        }

        private static Task PipelineEnd(IOwinContext context)
        {
            ((OwinContext) context).HttpContext.Items[PipelineEndKey] = true;
            return Task.FromResult(0);
        }

        private void OnBeginRequest(object sender, EventArgs e)
        {
            if (_bootFailure != null)
            {
                Context.Response.StatusCode = 500;
                Context.Response.ContentType = "text/plain";
                Context.Response.Write("The site failed to boot:\n" + _bootFailure);
                CompleteRequest();
                return;
            }
            if (_runtime == null)
                return;
            if (_runtime.State.ApplicationUrl == null)
                _runtime.State.ApplicationUrl = new Uri(Context.Request.Url, Context.Request.ApplicationPath);
            Context.Items[ContextKey] = _runtime.Factory.GetInstance<IUmbracoContextFactory>().EnsureUmbracoContext();
        }

        private void OnAuthenticateRequest(object sender, EventArgs e)
        {
            if (_runtime == null)
                return;
            _runtime.Pipeline(new OwinContext(new HttpContextWrapper(Context))).GetAwaiter().GetResult();

            // a middleware that did not call the next one has answered the request
            if (!(Context.Items[PipelineEndKey] is bool reachedEnd && reachedEnd))
                CompleteRequest();
        }

        private void OnPostAuthenticateRequest(object sender, EventArgs e)
        {
            if (_dispatcher != null && _dispatcher.TryDispatch(Context))
                CompleteRequest();
            else if (_surfaceDispatcher != null && _surfaceDispatcher.TryDispatch(Context))
                CompleteRequest();
        }

        private void OnEndRequest(object sender, EventArgs e)
        {
            (Context.Items[ContextKey] as IDisposable)?.Dispose();
        }
    }
}
