// Stand-in for the host CMS: extension methods of namespace Umbraco.Web that the add-on calls.
using System;
using System.Linq.Expressions;
using System.Net.Http;
using Owin;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Configuration.UmbracoSettings;
using Umbraco.Web.Runtime;

namespace Umbraco.Web
{
    public static class WebExtensions
    {
        /// <summary>
        /// Adds authentication by the back-office preview cookie. The stand-in host has no back-office cookie
        /// sign-in, so there is no preview ticket to read, and the pipeline is left as it is.
        /// </summary>
        public static IAppBuilder UseUmbracoPreviewAuthentication(this IAppBuilder app, IUmbracoContextAccessor umbracoContextAccessor, IRuntimeState runtimeState, IGlobalSettings globalSettings, ISecuritySection securitySection, PipelineStage stage)
            => app;

        /// <summary>
        /// Gets the base URL of an API controller (its path, ending with '/', to which action names are added),
        /// e.g. <c>/umbraco/backoffice/Deploy/Environment/</c>.
        /// </summary>
        public static string GetUmbracoApiServiceBaseUrl<TController>(this System.Web.Mvc.UrlHelper url, Expression<Func<TController, object>> methodSelector)
            => GetApiServiceBaseUrl(typeof(TController), url.RequestContext.HttpContext.Request.ApplicationPath);

        /// <summary>
        /// Gets the base URL of an API controller (its path, ending with '/', to which action names are added),
        /// e.g. <c>/umbraco/backoffice/Deploy/Environment/</c>.
        /// </summary>
        public static string GetUmbracoApiServiceBaseUrl<TController>(this System.Web.Http.Routing.UrlHelper url, Expression<Func<TController, object>> methodSelector)
            => GetApiServiceBaseUrl(typeof(TController), url.Request?.GetRequestContext()?.VirtualPathRoot);

        private static string GetApiServiceBaseUrl(Type controllerType, string applicationPath)
            => (applicationPath ?? "/").TrimEnd('/') + "/" + UmbracoApiRoutes.GetControllerPath(controllerType) + "/";
    }
}
