// Stand-in for OWIN (the host's middleware pipeline): the request and response seen by middleware, over the
// host's HttpContext.
using System;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }

        Uri Uri { get; }

        PathString PathBase { get; set; }

        PathString Path { get; set; }

        /// <summary>
        /// Microsoft.Owin types request and response headers as IHeaderDictionary; this stub gives
        /// the ASP.NET NameValueCollection instead.
        /// </summary>
        NameValueCollection Headers { get; }

        IPrincipal User { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        NameValueCollection Headers { get; }
    }

    /// <summary>
    /// The OWIN context of one request of the host.
    /// </summary>
    public class OwinContext : IOwinContext
    {
        /// <summary>
        /// Unlike Microsoft.Owin, whose OwinContext wraps an OWIN environment dictionary, this stub
        /// wraps the HttpContextBase, so Request and Response read and write the ASP.NET request
        /// and response directly.
        /// </summary>
        public OwinContext(HttpContextBase httpContext)
        {
            HttpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            Request = new OwinRequest(httpContext);
            Response = new OwinResponse(httpContext);
        }

        public HttpContextBase HttpContext { get; }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }

        private class OwinRequest : IOwinRequest
        {
            private readonly HttpContextBase _httpContext;

            public OwinRequest(HttpContextBase httpContext)
            {
                _httpContext = httpContext;
                var request = httpContext.Request;
                var applicationPath = request.ApplicationPath ?? "/";
                PathBase = new PathString(applicationPath.TrimEnd('/'));
                var path = request.Path ?? "/";
                Path = new PathString(path.Length >= PathBase.ToString().Length ? path.Substring(PathBase.ToString().Length) : path);
            }

            public string Method => _httpContext.Request.HttpMethod;

            public Uri Uri => _httpContext.Request.Url;

            public PathString PathBase { get; set; }

            public PathString Path { get; set; }

            public NameValueCollection Headers => _httpContext.Request.Headers;

            public IPrincipal User
            {
                get => _httpContext.User;
                set => _httpContext.User = value;
            }
        }

        private class OwinResponse : IOwinResponse
        {
            private readonly HttpContextBase _httpContext;

            public OwinResponse(HttpContextBase httpContext) => _httpContext = httpContext;

            public int StatusCode
            {
                get => _httpContext.Response.StatusCode;
                set => _httpContext.Response.StatusCode = value;
            }

            public NameValueCollection Headers => _httpContext.Response.Headers;
        }
    }
}
