// Stand-in for the host CMS: tells the back office how long the user's sign-in lasts.
using System.Globalization;
using System.Web.Http.Filters;
using Umbraco.Web.Security;

namespace Umbraco.Web.WebApi.Filters
{
    /// <summary>
    /// Adds to the responses of signed-in requests the header <c>X-Umb-User-Seconds</c>: the
    /// seconds the sign-in remains valid. Credentials carried by each request (HTTP Basic) do not
    /// expire with time, so it is the back-office timeout (appSetting <c>umbracoTimeOutInMinutes</c>,
    /// 20 minutes by default).
    /// </summary>
    public sealed class UmbracoUserTimeoutFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);

            var response = actionExecutedContext.Response;
            if (response == null || BackOfficeSecurity.Get(actionExecutedContext.Request).IsAuthenticated() == false)
                return;

            var minutes = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["umbracoTimeOutInMinutes"], out var value) && value > 0 ? value : 20;
            response.Headers.Remove("X-Umb-User-Seconds");
            response.Headers.Add("X-Umb-User-Seconds", (minutes * 60).ToString(CultureInfo.InvariantCulture));
        }
    }
}
