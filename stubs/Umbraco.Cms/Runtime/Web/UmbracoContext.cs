// Stand-in for the host CMS: the context of one request of the CMS.
using System;
using System.Web;
using Umbraco.Core.Composing;
using Umbraco.Core.PublishedCache;
using Umbraco.Core.Services;
using Umbraco.Web.Security;

namespace Umbraco.Web
{
    /// <summary>
    /// The CMS context of a request (or of background work): the published content and the back-office security
    /// of the request.
    /// </summary>
    public class UmbracoContext : IDisposable
    {
        private readonly IFactory _factory;
        private readonly Action<UmbracoContext> _disposed;
        private WebSecurity _security;

        public UmbracoContext(HttpContextBase httpContext, IPublishedContentCache contentCache, IFactory factory, Action<UmbracoContext> disposed)
        {
            HttpContext = httpContext;
            Content = contentCache;
            _factory = factory;
            _disposed = disposed;
        }

        /// <summary>
        /// The HTTP context of the request, or null for background work.
        /// </summary>
        public HttpContextBase HttpContext { get; }

        /// <summary>
        /// The published content.
        /// </summary>
        public IPublishedContentCache Content { get; }

        /// <summary>
        /// The published content.
        /// </summary>
        public IPublishedContentCache ContentCache => Content;

        /// <summary>
        /// The back-office security of the request.
        /// </summary>
        public WebSecurity Security => _security ?? (_security = new WebSecurity(HttpContext, _factory.GetInstance<IUserService>()));

        /// <summary>
        /// Whether the site runs in debug mode (web.config compilation debug="true").
        /// </summary>
        public bool IsDebug => HttpContext?.IsDebuggingEnabled ?? false;

        public void Dispose() => _disposed?.Invoke(this);
    }
}
