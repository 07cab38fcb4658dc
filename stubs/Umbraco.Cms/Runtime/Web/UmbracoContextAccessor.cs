// Stand-in for the host CMS: access to the CMS context of the current request or background work.
using System.Threading;
using System.Web;

namespace Umbraco.Web
{
    public interface IUmbracoContextAccessor
    {
        UmbracoContext UmbracoContext { get; set; }
    }

    /// <summary>
    /// Keeps the context in the items of the current HTTP request, or, outside of a request, with the current
    /// flow of (async) execution.
    /// </summary>
    public class HybridUmbracoContextAccessor : IUmbracoContextAccessor
    {
        private const string ItemKey = "Umbraco.Web.UmbracoContext";
        private static readonly AsyncLocal<UmbracoContext> NonRequestContext = new AsyncLocal<UmbracoContext>();

        public UmbracoContext UmbracoContext
        {
            get
            {
                var httpContext = HttpContext.Current;
                return httpContext != null ? (UmbracoContext) httpContext.Items[ItemKey] : NonRequestContext.Value;
            }
            set
            {
                var httpContext = HttpContext.Current;
                if (httpContext != null)
                    httpContext.Items[ItemKey] = value;
                else
                    NonRequestContext.Value = value;
            }
        }
    }
}
