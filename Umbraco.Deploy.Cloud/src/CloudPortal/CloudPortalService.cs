/*
 * Asks the Cloud Portal, over form-encoded HTTP POSTs, whether a user may access a site and at
 * what level. Both methods resolve the portal base address from the current host URL through the
 * injected resolver and open a short-lived HttpClient for each call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Umbraco.Deploy.Cloud.Configuration;

namespace Umbraco.Deploy.Cloud.CloudPortal
{
    internal class CloudPortalService : ICloudPortalService
    {
        private readonly IResolvePortalUrl _portalUrlResolver;

        public CloudPortalService(IResolvePortalUrl portalUrlResolver)
        {
            _portalUrlResolver = portalUrlResolver;
        }

        public bool AuthenticateUser(string credentials, string siteName, string currentHostUrl)
        {
            bool isAuthorized;
            try
            {
                // Credentials arrive as Base64 of username:password, decoded with ISO-8859-1. The
                // split is at the first colon, so "user:pa:ss" yields username "user" and password
                // "pa:ss". With no colon, IndexOf gives -1 and Substring throws, and the catch
                // rethrows that exception.
                credentials = Encoding.GetEncoding("iso-8859-1")
                    .GetString(Convert.FromBase64String(credentials));
                int separator = credentials.IndexOf(':');
                string username = credentials.Substring(0, separator);
                string password = credentials.Substring(separator + 1);

                var url = _portalUrlResolver.ResolvePortalUrl(currentHostUrl);

                using (var client = new HttpClient())
                {
                    // The resolved portal URL is joined by plain concatenation, so it must end
                    // with a slash for the endpoint path to be correct.
                    var fullUrl = url + "api/WebsiteAccess/PostEnvironmentApproval/";
                    var stringContent = new StringContent($"siteId={WebUtility.UrlEncode(siteName)}&username={WebUtility.UrlEncode(username)}&password={WebUtility.UrlEncode(password)}", Encoding.UTF8,
                        "application/x-www-form-urlencoded");
                    // True only for a 2xx status; network and decoding failures surface as
                    // exceptions rather than as false.
                    isAuthorized = client.PostAsync(fullUrl, stringContent).Result.IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
                isAuthorized = false;
                throw e;
            }
            return isAuthorized;
        }

        public async Task<string> GetEnvironmentAccessLevel(string username, string siteName, string currentHostUrl)
        {
            // Stays "Unauthorized" when the portal answers with a non-success status; otherwise
            // the raw response body is returned as the level.
            var accessLevel = "Unauthorized";

            try
            {
                var url = _portalUrlResolver.ResolvePortalUrl(currentHostUrl);

                using (var client = new HttpClient())
                {
                    var fullUrl = url + "api/WebsiteAccess/PostEnvironmentAccessLevel/";
                    var stringContent = new StringContent($"siteId={WebUtility.UrlEncode(siteName)}&username={WebUtility.UrlEncode(username)}", Encoding.UTF8,
                        "application/x-www-form-urlencoded");
                    HttpResponseMessage response = client.PostAsync(fullUrl, stringContent).Result;
                    if (response.IsSuccessStatusCode)
                        accessLevel = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return accessLevel;
        }
    }
}
