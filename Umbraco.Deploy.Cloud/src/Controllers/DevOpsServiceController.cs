/*
 * Base class for Web API controllers that admit only service calls carrying Basic credentials.
 * ExecuteAsync checks each request before the normal action pipeline runs. It refuses client-side
 * requests, requests without a Basic header and requests missing a required header. It then tries
 * the cloud portal service and, if that refuses, a local back office login enabled by an app
 * setting. Any refusal gives 403 Forbidden, and success continues through ExecuteAsyncInternal.
 */
using Umbraco.Deploy.Cloud.CloudPortal;
using Umbraco.Deploy.Facade;
using Umbraco.Web.WebApi;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using Umbraco.Core;


namespace Umbraco.Deploy.Cloud.Controllers
{
    public abstract class DevOpsServiceController : UmbracoApiController
    {
        private readonly ICloudPortalService _cloudPortalService;

        private readonly IUmbracoContextFacade _umbracoContextFacade;
        /// <summary>
        /// A request must carry both of these headers. Only their presence is checked, not their
        /// values.
        /// </summary>
        private static readonly string[] RequiredHeaders = { "X-UmbracoCoreMinorVersionUpgrade", "X-UmbracoCorePackageInstaller" };

        protected DevOpsServiceController(ICloudPortalService cloudPortalService, IUmbracoContextFacade umbracoContextFacade)
        {
            _cloudPortalService = cloudPortalService;
            _umbracoContextFacade = umbracoContextFacade;
        }

        public override async Task<HttpResponseMessage> ExecuteAsync(HttpControllerContext controllerContext, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = controllerContext.Request;
            if (request.RequestUri.IsClientSideRequest())
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
            }

            AuthenticationHeaderValue authorizationHeaderValue = request.Headers.Authorization;
            if (!HasValidAuthHeader(authorizationHeaderValue))
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
            }

            if (!request.Headers.Select(x => x.Key).ContainsAll(RequiredHeaders))
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
            }

            // The site name environment variable is sent to the portal as the project id, together
            // with the header token and the request host.
            var projectid = Environment.GetEnvironmentVariable("APPSETTING_WEBSITE_SITE_NAME");
            if (_cloudPortalService.AuthenticateUser(authorizationHeaderValue.Parameter, projectid, request.RequestUri.Host))
            {
                return await ExecuteAsyncInternal(controllerContext, cancellationToken);
            }

            if (FallbackAuthenticateUser(authorizationHeaderValue))
            {
                return await ExecuteAsyncInternal(controllerContext, cancellationToken);
            }

            return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// By default this hands the request to the standard Web API pipeline. It runs only after
        /// authentication has succeeded, and subclasses may override it.
        /// </summary>
        protected virtual async Task<HttpResponseMessage> ExecuteAsyncInternal(HttpControllerContext controllerContext, CancellationToken cancellationToken)
        {
            return await base.ExecuteAsync(controllerContext, cancellationToken);
        }

        /// <summary>
        /// Active only when the uaas:UseLocalUserForUpgradeAuth app setting equals "true", ignoring
        /// case. Any other value, or none, turns it off.
        /// </summary>
        private bool FallbackAuthenticateUser(AuthenticationHeaderValue authorizationHeaderValue)
        {
            var useLocalUserToauth = System.Configuration.ConfigurationManager.AppSettings["uaas:UseLocalUserForUpgradeAuth"];

            if (string.IsNullOrWhiteSpace(useLocalUserToauth))
            {
                return false;
            }

            if (!useLocalUserToauth.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Decode the auth header value
            Encoding encoding = Encoding.GetEncoding("iso-8859-1");
            // The parameter is Base64 of user:password, decoded as ISO-8859-1 and split on every
            // colon. E.g. admin:secret gives two parts and continues, while a password containing
            // a colon gives three parts and returns false. A parameter that is not valid Base64
            // makes FromBase64String throw.
            string[] usernamePassword = encoding.GetString(Convert.FromBase64String(authorizationHeaderValue.Parameter)).Split(':');

            if (usernamePassword.Length != 2)
            {
                return false;
            }

            var username = usernamePassword[0];
            var password = usernamePassword[1];

            return _umbracoContextFacade.ValidateBackOfficeCredentials(username, password);

        }

        private static bool HasValidAuthHeader(AuthenticationHeaderValue authHeader)
        {
            if (authHeader == null)
            {
                return false;
            }

            // A non-null Parameter is required because both authentication paths read it.
            if (authHeader.Scheme.Equals("basic",
                    StringComparison.OrdinalIgnoreCase)
                && authHeader.Parameter != null)
            {
                return true;
            }

            return false;
        }
    }
}
