// Stand-in for the host CMS: keeps browsers from caching API responses.
using System;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace Umbraco.Web.WebApi.Filters
{
    /// <summary>
    /// Marks the responses of a controller or action as not to be cached by browsers.
    /// </summary>
    public sealed class DisableBrowserCacheAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);

            var response = actionExecutedContext.Response;
            if (response == null)
                return;

            response.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true,
                MaxAge = TimeSpan.Zero
            };
            response.Headers.Pragma.Clear();
            response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
            if (response.Content != null)
            {
                response.Content.Headers.Expires = DateTimeOffset.UtcNow.AddDays(-1);
                response.Content.Headers.LastModified = DateTimeOffset.UtcNow;
            }
        }
    }
}
