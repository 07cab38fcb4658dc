/*
 * Restricts Web API actions to callers whose current thread principal is a ClaimsPrincipal with a
 * Role claim of UnattendedServiceWorker. Any other kind of principal falls back to the standard
 * AuthorizeAttribute check.
 */
using System.Security.Claims;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Umbraco.Deploy.Cloud.Installations
{
    internal abstract class AuthorizeServiceWorkAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var cp = Thread.CurrentPrincipal as ClaimsPrincipal;
            if (cp != null)
            {
                return cp.HasClaim("Role", "UnattendedServiceWorker");
            }
            return base.IsAuthorized(actionContext);
        }
    }
}
