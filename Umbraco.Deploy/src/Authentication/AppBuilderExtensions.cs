using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Umbraco.Core.Configuration;
using Umbraco.Core.Configuration.UmbracoSettings;
using Umbraco.Core;
using Umbraco.Deploy.Extensions;
using Umbraco.Web;
using Umbraco.Web.Security;

namespace Umbraco.Deploy.Authentication
{
    internal static class AppBuilderExtensions
    {
        /// <summary>
        /// Registers bearer authentication restricted to Deploy endpoints, then preview-cookie
        /// authentication.
        /// </summary>
        internal static void ConfigureBearerTokenAuthentication(this IAppBuilder appBuilder, IUmbracoContextAccessor accessor, IRuntimeState runtimeState, IGlobalSettings globalSettings, ISecuritySection section)
        {
            appBuilder.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                Provider = new OAuthBearerAuthenticationProvider
                {

                    // Deploy is only allowed on certain URLs, including all "handshake" controllers, which permit a RequestToken for 'Bearer'.
                    // In all other circumstances the authorization header will be removed, so ASP.NET Identity will not authenticate the request
                    // and the client will receive an unauthorized response error.
                    // Deploy also uses the AccessToken, which is independent of the front-end or back-office identities.

                    OnRequestToken = context =>
                    {
                        var path = globalSettings.GetUmbracoMvcArea();
                        // The prefix is PathBase ending in '/' plus the MVC area. With an empty
                        // PathBase and area "umbraco" it is "/umbraco"; with PathBase "/site" it
                        // is "/site/umbraco".
                        var start = (context.Request.PathBase.HasValue ? context.Request.PathBase.Value : string.Empty).EnsureEndsWith('/') + path;
                        var url = context.Request.Uri.CleanPathAndQuery();
                        // A case-insensitive prefix match on path and query, so any longer path
                        // under these three prefixes also keeps its token.
                        if (url.StartsWith(start + "/BackOffice/Deploy/Environment", StringComparison.InvariantCultureIgnoreCase)
                            || url.StartsWith(start + "/UmbracoDeploy/Extract", StringComparison.InvariantCultureIgnoreCase)
                            || url.StartsWith(start + "/UmbracoDeploy/StatusReport", StringComparison.InvariantCultureIgnoreCase))
                            return Task.FromResult(0); // allow Bearer

                        // Without a token, the bearer middleware leaves this request
                        // unauthenticated.
                        context.Token = null;
                        return Task.FromResult(0);
                    },
                },

                AccessTokenProvider = new AuthenticationTokenProvider
                {
                    OnReceive = context =>
                    {
                        // "a callback invoked to receive the identity of the bearer token".
                        // only if a token was validated by the OAuth server middleware, this will get called,
                        // with context.DeserializeTicket(context.Token) = the protectedData value passed to generateAuthenticationToken.

                        var url = context.Request.Uri.CleanPathAndQuery();
                        // ValidateToken supplies the token's expiry through its out parameter; the
                        // ticket below builds on it.
                        Token.ValidateToken(context.Token, url, out var expires);

                        // The authentication type and claim must match what
                        // BearerTokenAuthorizeAttribute checks, or every request is refused.
                        var identity = new ClaimsIdentity(new List<Claim>
                        {
                            new Claim("UmbracoDeploy", "yes")
                        }, "UmbracoDeploy");

                        // The ticket outlives the token by five minutes; a token expiring at 10:00
                        // gives a ticket valid until 10:05.
                        var ticket = new AuthenticationTicket(identity, new AuthenticationProperties
                        {
                            ExpiresUtc = expires.AddMinutes(5)
                        });
                        context.SetTicket(ticket);
                    }
                }
            });

            // include authentication for the preview cookie - similar to front-end
            appBuilder.UseUmbracoPreviewAuthentication(accessor, runtimeState, globalSettings, section, PipelineStage.PostAuthenticate);
        }
    }
}
