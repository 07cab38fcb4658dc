/*
 * Reads the Deploy API key from the appSettings entry 'Umbraco.Deploy.ApiKey' and returns it. A
 * missing, blank or too-short value throws UnauthorizedClientException.
 */
using System.Configuration;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Authentication
{
    internal class Configuration
    {
        public static string GetApiKeyFromConfig()
        {
            var key = ConfigurationManager.AppSettings["Umbraco.Deploy.ApiKey"];

            if (string.IsNullOrWhiteSpace(key))
                throw new UnauthorizedClientException("API key not set in web.config (appSetting key: 'Umbraco.Deploy.ApiKey')");

            // A 9-character key throws here; a key of exactly 10 characters is returned.
            if (key.Length < 10)
                throw new UnauthorizedClientException("API key should be a random generated key with a length of at least 10 characters.");

            return key;
        }
    }
}
