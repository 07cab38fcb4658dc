using System;
using System.Security.Principal;
using System.Web;
using Microsoft.AspNet.SignalR;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Security;

namespace Umbraco.Deploy.UI.Security
{
    /// <summary>
    /// The UmbracoHubAuthorize attribute used to enforce back office user authorization on the 'Deploy' SignalR hub used by the back office when sending messages
    /// </summary>
    public class UmbracoHubAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// A hub caller must be an authenticated back-office identity whose user exists, is
        /// approved and is not locked out.
        /// </summary>
        protected override bool UserAuthorized(IPrincipal user)
        {
            // A null principal or identity is refused before anything is dereferenced.
            if (user?.Identity == null)
            {
                return ReturnFalse();
            }

            try
            {
                if (!(Current.RuntimeState.Level == RuntimeLevel.Run))
                {
                    return ReturnFalse();
                }

                if (user.Identity.IsAuthenticated == false)
                {
                    return ReturnFalse();
                }

                //Get the IUser and check if it's approved

                if (!(user.Identity is UmbracoBackOfficeIdentity backOfficeIdentity))
                {
                    return ReturnFalse();
                }

                // The identity id is converted to an int. If it is not numeric, the conversion
                // throws and the catch below refuses the request.
                var backOfficeUser = Current.Services.UserService.GetUserById(Convert.ToInt32(backOfficeIdentity.Id));

                //Check if user is valid
                if (backOfficeUser == null || backOfficeUser.IsApproved == false || backOfficeUser.IsLockedOut)
                {
                    return ReturnFalse();
                }

                return true;
            }
            catch
            {
                // Any exception during the checks denies access instead of reaching the hub.
                return ReturnFalse();
            }
        }

        /// <summary>
        /// Helper method to suppress redirects and return a 401
        /// </summary>
        /// <example>
        /// Umbraco forms authentication will automatically wipe out a 401 and turn it into a 200
        /// if the current http request is deemed to be an ajax request.
        /// This ensures that doesn't happen.
        /// </example>
        protected bool ReturnFalse()
        {
            // With no current HTTP context, nothing is suppressed and false is still returned.
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;
            }
            return false;
        }
    }
}
