// Stand-in for OWIN security (the host's middleware pipeline): bearer-token authentication.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationOptions
    {
        public OAuthBearerAuthenticationProvider Provider { get; set; }

        public AuthenticationTokenProvider AccessTokenProvider { get; set; }
    }

    public class OAuthBearerAuthenticationProvider
    {
        /// <summary>
        /// Called with the token read from the request; setting the context's token to null drops it.
        /// </summary>
        public Func<OAuthRequestTokenContext, Task> OnRequestToken { get; set; }

        public virtual Task RequestToken(OAuthRequestTokenContext context)
            => OnRequestToken == null ? Task.FromResult(0) : OnRequestToken(context);
    }

    public class OAuthRequestTokenContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; }

        public IOwinRequest Request => OwinContext.Request;

        public string Token { get; set; }
    }

    /// <summary>
    /// The work of the bearer middleware for one request.
    /// </summary>
    internal static class OAuthBearerAuthenticationHandler
    {
        public static async Task AuthenticateAsync(IOwinContext context, OAuthBearerAuthenticationOptions options)
        {
            string token = null;
            var authorization = context.Request.Headers["Authorization"];
            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = authorization.Substring("Bearer ".Length).Trim();

            var requestTokenContext = new OAuthRequestTokenContext(context, token);
            if (options.Provider != null)
                await options.Provider.RequestToken(requestTokenContext);

            token = requestTokenContext.Token;
            // A token is dropped here when no access token provider is set, or when OnReceive sets
            // no ticket; Microsoft.Owin instead falls back to unprotecting the token with the
            // options' AccessTokenFormat, which this stub lacks.
            if (string.IsNullOrEmpty(token) || options.AccessTokenProvider == null)
                return;

            var receiveContext = new AuthenticationTokenReceiveContext(context, token);
            try
            {
                await options.AccessTokenProvider.ReceiveAsync(receiveContext);
            }
            catch (Exception)
            {
                // a token that fails validation leaves the request unauthenticated
                return;
            }

            var ticket = receiveContext.Ticket;
            if (ticket?.Identity == null)
                return;
            if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < DateTimeOffset.UtcNow)
                return;

            context.Request.User = new ClaimsPrincipal(ticket.Identity);
        }
    }
}
