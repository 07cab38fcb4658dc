// Stand-in for the host CMS: makes sure that there is a CMS context.
using System;
using System.Web;
using Umbraco.Core.Composing;
using Umbraco.Core.PublishedCache;

namespace Umbraco.Web
{
    public interface IUmbracoContextFactory
    {
        /// <summary>
        /// Gets the current CMS context, or creates one that lives until the returned reference is disposed.
        /// </summary>
        UmbracoContextReference EnsureUmbracoContext();
    }

    public class UmbracoContextFactory : IUmbracoContextFactory
    {
        private readonly IUmbracoContextAccessor _accessor;
        private readonly IPublishedContentCache _contentCache;
        private readonly IFactory _factory;

        public UmbracoContextFactory(IUmbracoContextAccessor accessor, IPublishedContentCache contentCache, IFactory factory)
        {
            _accessor = accessor;
            _contentCache = contentCache;
            _factory = factory;
        }

        public UmbracoContextReference EnsureUmbracoContext()
        {
            var current = _accessor.UmbracoContext;
            if (current != null)
                return new UmbracoContextReference(current, false);

            var httpContext = HttpContext.Current;
            var context = new UmbracoContext(httpContext == null ? null : new HttpContextWrapper(httpContext), _contentCache, _factory, disposed =>
            {
                if (_accessor.UmbracoContext == disposed)
                    _accessor.UmbracoContext = null;
            });
            _accessor.UmbracoContext = context;
            return new UmbracoContextReference(context, true);
        }
    }

    /// <summary>
    /// A CMS context; disposing the reference disposes the context if the reference created it.
    /// </summary>
    public class UmbracoContextReference : IDisposable
    {
        private readonly bool _isRoot;

        public UmbracoContextReference(UmbracoContext umbracoContext, bool isRoot)
        {
            UmbracoContext = umbracoContext;
            _isRoot = isRoot;
        }

        public UmbracoContext UmbracoContext { get; }

        public void Dispose()
        {
            if (_isRoot)
                UmbracoContext.Dispose();
        }
    }
}
