using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Security.Principal;

namespace Umbraco.Deploy.Authentication
{
    /// <summary>
    /// Ensures a controller is authorized only if ASP.NET identity had been successfully
    /// processed for Umbraco Deploy auth.
    /// </summary>
    internal class BearerTokenAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // A missing principal yields false rather than an exception.
            var identity = actionContext.ControllerContext.RequestContext.Principal?.Identity;
            if (identity == null) return false;
            if (!identity.IsAuthenticated || identity.AuthenticationType != "UmbracoDeploy") return false;
            // The cast holds for identities built in AppBuilderExtensions, which are
            // ClaimsIdentity instances of type "UmbracoDeploy".
            var claimsIdentity = (ClaimsIdentity)identity;
            // Authorized only when the identity is authenticated, is of type "UmbracoDeploy" and
            // carries UmbracoDeploy=yes.
            return claimsIdentity.HasClaim("UmbracoDeploy", "yes");
        }
    }
}
