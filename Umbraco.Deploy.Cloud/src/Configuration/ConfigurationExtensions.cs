using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Umbraco.Core.Configuration;

namespace Umbraco.Deploy.Cloud.Configuration
{
    internal static class ConfigurationExtensions
    {
        /// <summary>
        /// Gets the version from code, or else from config.
        /// </summary>
        /// <returns>The <see cref="Version"/>.</returns>
        public static Version GetVersionFromConfig()
        {
            // Code version wins and config is used only when it is null.
            var fromCode = UmbracoVersion.Current;

            if (fromCode != null)
            {
                return fromCode;
            }

            var version = ConfigurationManager.AppSettings["umbracoConfigurationStatus"];

            if (string.IsNullOrEmpty(version))
            {
                return new Version(0, 0, 0);
            }

            // Drops any pre-release suffix: "8.1.0-beta" becomes "8.1.0". A malformed remainder
            // makes new Version throw.
            if (version.Contains("-"))
            {
                version = version.Substring(0, version.IndexOf("-", StringComparison.Ordinal));
            }

            return new Version(version);
        }

        /// <summary>
        /// Reads the Web.config for the option useLegacyEncoding set for 
        /// UsersMembershipProvider configuration. Defaults to false.
        /// </summary>
        /// <param name="webConfigPath">Relative path for site Web.config</param>
        /// <returns>Boolean value.</returns>
        public static bool UseLegacyEncodingForBackofficeUsers(string webConfigPath)
        {
            bool legacyEncoding = false;
            var fileName = Path.Combine(webConfigPath, "web.config");
            var doc = new XmlDocument();
            doc.Load(fileName);
            var node = doc.SelectSingleNode("/configuration/system.web/membership/providers/add[@name='UsersMembershipProvider']");

            if (node?.Attributes?["useLegacyEncoding"] != null)
            {
                // An unparseable value leaves the result false.
                bool.TryParse(node.Attributes["useLegacyEncoding"].Value, out legacyEncoding);
            }

            return legacyEncoding;
        }
    }
}
