/*
 * Lets back-office calls to the minor-version upgrade service or the package install service sign
 * in as an unattended worker when they carry Basic credentials and one of two marker headers.
 * ApplicationStarted subscribes to ApplicationInit, and that handler attaches
 * App_AuthenticateRequest to the application instance passed as sender. Each request is filtered
 * by URL and headers. The decoded credentials are then posted, with the APP_POOL_ID value, to a
 * remote approval endpoint; if that check fails, they are tried against local back-office users
 * when an app setting allows it. On success a claims principal carrying one Role claim is set on
 * both the HTTP context and the current thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud
{
    public sealed class AuthenticationEventHandler : ApplicationEventHandler
    {
        /// <summary>
        /// Base address for the approval call when the request host ends with none of the
        /// TrustedDomains entries.
        /// </summary>
        private const string PortalUrl = "https://www.s1.portal.example/";
        /// <summary>
        /// Host suffixes tested with EndsWith against the request host as given, without
        /// lowercasing. A match sends the approval call to the host chosen by ConvertHostUrl
        /// instead of PortalUrl.
        /// </summary>
        private static readonly List<string> TrustedDomains = new List<string>
        {
            "portal.example",
            "staging.example",
            "preview.example"
        };

        /// <summary>
        /// Returning true registers the handler even before the application is configured, so
        /// upgrade and install calls can be authenticated then too.
        /// </summary>
        protected override bool ExecuteWhenApplicationNotConfigured => true;

        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            // ApplicationInit supplies the application instance as sender, and its handler
            // attaches the per-request hook to that instance.
            UmbracoApplicationBase.ApplicationInit += UmbracoApplicationBase_ApplicationInit;
        }

        private void UmbracoApplicationBase_ApplicationInit(object sender, EventArgs e)
        {
            var umbracoApplication = (UmbracoApplicationBase)sender;

            // Add in our own custom global authentication logic for the Umbraco back office
            umbracoApplication.AuthenticateRequest += App_AuthenticateRequest;
        }

        private void App_AuthenticateRequest(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            var ctx = new HttpContextWrapper(app.Context);

            if (ctx.Request.Url == null)
                return;

            // Client-side requests such as static files skip every later check.
            if (ctx.Request.Url.IsClientSideRequest())
                return;

            // if request is anything other than an Upgrade request, ignore this event
            if (ctx.Request.Url != null && !ctx.Request.Url.AbsoluteUri.ToLowerInvariant().Contains("/upgrades/minorversionupgradeservice/") &&
                !ctx.Request.Url.AbsoluteUri.ToLowerInvariant().Contains("/packageinstalls/packageinstallservice/"))
                return;

            // Without an Authorization header the request is left to the normal pipeline.
            var credentials = ctx.Request.Headers["Authorization"];
            if (string.IsNullOrEmpty(credentials))
                return;

            var isMinorVersionUpgrade = ctx.Request.Headers["X-UmbracoCoreMinorVersionUpgrade"];
            var isPackageInstaller = ctx.Request.Headers["X-UmbracoCorePackageInstaller"];

            // Either marker header with any non-empty value is enough; the value itself is not
            // inspected.
            if (string.IsNullOrEmpty(isMinorVersionUpgrade) && string.IsNullOrEmpty(isPackageInstaller))
                return;

            var authenticationHeaderValue = AuthenticationHeaderValue.Parse(credentials);

            // Only the Basic scheme is accepted; the parameter holds the base64 user:password text
            // decoded by both checks.
            if (authenticationHeaderValue.Scheme.Equals("basic", StringComparison.OrdinalIgnoreCase) == false || authenticationHeaderValue.Parameter == null)
                return;

            // Sent as the site id; when the variable is unset, an empty value goes into the
            // payload.
            var applicationPoolId = Environment.GetEnvironmentVariable("APP_POOL_ID");
            var isValid = AuthenticateUser(authenticationHeaderValue.Parameter, applicationPoolId, ctx.Request.Url.Host);
            if (!isValid)
            {
                // The local check is a fallback. Passing false means it returns false unless the
                // local-user setting is enabled.
                isValid = AuthenticateLocalUser(authenticationHeaderValue.Parameter, false);
            }
            if (isValid)
            {
                // The principal has no name and a single Role claim; nothing else about the caller
                // is kept.
                var identity = new ClaimsIdentity(new[] { new Claim("Role", "UnattendedServiceWorker") });

                var principal = new ClaimsPrincipal(identity);
                ctx.User = principal;
                // Setting both ctx.User and Thread.CurrentPrincipal gives code that reads either
                // one the same principal.
                Thread.CurrentPrincipal = principal;
            }
        }

        /// <summary>
        /// Decodes the credentials as ISO-8859-1 and splits them at the first colon, so a password
        /// may contain colons: "admin:p:w" gives user "admin" and password "p:w".
        /// </summary>
        private bool AuthenticateUser(string credentials, string siteName, string currentHostUrl)
        {
            try
            {
                credentials = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(credentials));

                var separator = credentials.IndexOf(':');
                var username = credentials.Substring(0, separator);
                var password = credentials.Substring(separator + 1);

                string uaasUrl;

                // Any host ending with a listed suffix targets the host returned by
                // ConvertHostUrl; every other host uses PortalUrl.
                if (TrustedDomains.Any(currentHostUrl.EndsWith))
                    uaasUrl = "https://" + ConvertHostUrl(currentHostUrl) + "/";
                else
                    uaasUrl = PortalUrl;

                using (var httpClient = new HttpClient())
                {
                    var authUrl = uaasUrl + "api/WebsiteAccess/PostEnvironmentApproval/";
                    // Form-encoded body with each value escaped; a null site name is sent as an
                    // empty value.
                    var payload = new StringContent($"siteId={Uri.EscapeDataString(siteName ?? string.Empty)}&username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}", Encoding.UTF8, "application/x-www-form-urlencoded");
                    // Blocks on the asynchronous post. Any 2xx status counts as approval and any
                    // other status as rejection.
                    var result = httpClient.PostAsync(authUrl, payload).Result;

                    return result.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as bad base64, text with no colon (Substring gets length -1)
                // or a network error, is logged and returns false, so the caller tries the local
                // fallback.
                LogHelper.Error<AuthenticationEventHandler>("Authenticating the Upgrade failed", ex);

                return false;
            }
        }

        /// <summary>
        /// Active only when the app setting uaas:UseLocalUserForUpgradeAuth equals "true", ignoring
        /// case; otherwise it returns the validated argument unchanged.
        /// </summary>
        private bool AuthenticateLocalUser(string credentials, bool validated)
        {
            var usingLtsAuthentication = ConfigurationManager.AppSettings["uaas:UseLocalUserForUpgradeAuth"];
            if (!string.IsNullOrEmpty(usingLtsAuthentication) && usingLtsAuthentication.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                credentials = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(credentials));
                var separator = credentials.IndexOf(':');
                var username = credentials.Substring(0, separator);
                var password = credentials.Substring(separator + 1);
                // Checks the pair against back-office users through the current Umbraco context's
                // security object.
                return UmbracoContext.Current.Security.ValidateBackOfficeCredentials(username, password);
            }
            return validated;
        }

        /// <summary>
        /// Compares the lowercased host, most specific suffix first. The d1 staging suffix must be
        /// tested before the plain staging suffix, or those hosts would map to the general staging
        /// host. Unmatched hosts get the main portal host.
        /// </summary>
        private string ConvertHostUrl(string currentHostUrl)
        {
            if (currentHostUrl.ToLowerInvariant().EndsWith("s1.portal.example"))
                return "www.s1.portal.example";

            if (currentHostUrl.ToLowerInvariant().EndsWith("d1.staging.example"))
                return "www.d1.staging.example";

            if (currentHostUrl.ToLowerInvariant().EndsWith("staging.example"))
                return "www.staging.example";

            if (currentHostUrl.ToLowerInvariant().EndsWith("preview.example"))
                return "www.preview.example";

            return "www.portal.example";
        }
    }
}
