// Stand-in for the host CMS: finds the back-office security of a Web API request.
using System.Net.Http;
using Umbraco.Core.Composing;

namespace Umbraco.Web.Security
{
    /// <summary>
    /// Gets the <see cref="WebSecurity"/> of a Web API request: that of the request's CMS context
    /// when the request runs in the hosting runtime, else one made from the request itself.
    /// </summary>
    internal static class BackOfficeSecurity
    {
        private const string RequestPropertyKey = "Umbraco.Web.Security.WebSecurity";

        public static WebSecurity Get(HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue(RequestPropertyKey, out var value) && value is WebSecurity cached)
                return cached;

            var umbracoContext = Current.HasFactory ? Composing.Current.UmbracoContext : null;
            var security = umbracoContext?.HttpContext != null
                ? umbracoContext.Security
                : new WebSecurity(request, Current.Services.UserService);

            request.Properties[RequestPropertyKey] = security;
            return security;
        }
    }
}
