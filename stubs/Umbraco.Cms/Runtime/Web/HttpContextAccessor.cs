// Stand-in for the host CMS: access to the current HTTP context.
using System.Web;

namespace Umbraco.Web
{
    public interface IHttpContextAccessor
    {
        /// <summary>
        /// The context of the current request, or null outside of a request.
        /// </summary>
        HttpContext HttpContext { get; }
    }

    public class AspNetHttpContextAccessor : IHttpContextAccessor
    {
        public HttpContext HttpContext => HttpContext.Current;
    }
}
