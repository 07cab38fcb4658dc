// Stand-in for the host CMS: refuses plain HTTP requests when the site is set to use HTTPS.
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Umbraco.Web.WebApi.Filters
{
    /// <summary>
    /// When the site is set to use HTTPS (appSetting <c>Umbraco.Core.UseHttps</c> = true), refuses
    /// requests that do not come over HTTPS.
    /// </summary>
    public sealed class UmbracoWebApiRequireHttpsAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var request = actionContext.Request;
            if (UseHttps() && request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                actionContext.Response = request.CreateErrorResponse(HttpStatusCode.Forbidden, "HTTPS is required.");
                return;
            }

            base.OnAuthorization(actionContext);
        }

        private static bool UseHttps()
        {
            return bool.TryParse(ConfigurationManager.AppSettings["Umbraco.Core.UseHttps"], out var useHttps) && useHttps;
        }
    }
}
