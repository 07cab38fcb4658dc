// Stand-in for the host CMS: lets only signed-in back-office users through.
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using Umbraco.Web.Security;

namespace Umbraco.Web.WebApi
{
    /// <summary>
    /// Authorizes a request only when it is signed in as a back-office user (see
    /// <see cref="WebSecurity"/>); other requests get 401. The request's principal becomes that
    /// of the user.
    /// </summary>
    public class UmbracoAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var security = BackOfficeSecurity.Get(actionContext.Request);
            var user = security.CurrentUser;
            if (user == null)
                return false;

            var identity = actionContext.RequestContext.Principal?.Identity;
            if (identity == null || identity.IsAuthenticated == false)
            {
                var principal = WebSecurity.CreatePrincipal(user);
                actionContext.RequestContext.Principal = principal;
                if (actionContext.Request.Properties.TryGetValue("MS_HttpContext", out var httpContext) && httpContext is HttpContextBase httpContextBase)
                    httpContextBase.User = principal;
            }

            return true;
        }
    }
}
