// Stand-in for SignalR (the host's real-time messaging): the authorization of a connection to a hub.
using System;
using System.Security.Principal;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// On a hub class: a client may connect to the hub only when <see cref="UserAuthorized"/> accepts the
    /// request's user.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class AuthorizeAttribute : Attribute
    {
        /// <summary>
        /// Whether the user may connect; by default any authenticated user.
        /// </summary>
        protected virtual bool UserAuthorized(IPrincipal user)
        {
            return user?.Identity != null && user.Identity.IsAuthenticated;
        }

        /// <summary>
        /// Called by the endpoint when a client connects to the hub.
        /// </summary>
        public virtual bool AuthorizeHubConnection(IPrincipal user)
        {
            return UserAuthorized(user);
        }
    }
}
