// Stand-in for OWIN on the ASP.NET host: the OWIN context of an ASP.NET request.
using Microsoft.Owin;

namespace System.Web
{
    public static class HttpRequestOwinExtensions
    {
        /// <summary>
        /// Gets the OWIN context over the request's HTTP context.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpRequestBase request)
            => new OwinContext(request.RequestContext.HttpContext);
    }
}
