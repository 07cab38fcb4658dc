// Stand-in for OWIN security (the host's middleware pipeline): an authenticated identity with its properties.
using System;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationProperties
    {
        /// <summary>
        /// When the ticket expires; a ticket past it does not authenticate.
        /// </summary>
        public DateTimeOffset? ExpiresUtc { get; set; }
    }
}
