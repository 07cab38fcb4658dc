using System.Security.Principal;
using System.Web;
using Microsoft.AspNet.SignalR;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Security;
using Umbraco.Web;

namespace Umbraco.Deploy.UI.Security
{
    /// <summary>
    /// This authorize attribute equivalent is needed for the SignalR hub that attaches output messages to the front end ConsoleLog which
    /// gets used during the compare and restore logging
    /// </summary>
    public class NoContentLocalRequestOrHubAuthorizeAttribute : UmbracoHubAuthorizeAttribute
    {
        /// <summary>
        /// Lets a local request through on a site with no content, before any back-office login
        /// exists. Otherwise the normal back-office hub check applies.
        /// </summary>
        protected override bool UserAuthorized(IPrincipal user)
        {
            try
            {
                // The content cache is only read when the runtime is fully running.
                if (!(Current.RuntimeState.Level == RuntimeLevel.Run))
                {
                    return ReturnFalse();
                }

                if (HttpContext.Current != null && HttpContext.Current.Request.IsLocal &&
                    !Umbraco.Web.Composing.Current.UmbracoContext.ContentCache.HasContent())
                {
                    return true;
                }
            }
            catch
            {
                // Any failure while checking the runtime state or content cache refuses the
                // request instead of falling back to the user check.
                return ReturnFalse();
            }

            return base.UserAuthorized(user);
        }
    }
}
