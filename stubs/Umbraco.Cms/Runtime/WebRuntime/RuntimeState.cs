// Stand-in for the host CMS: the state of the runtime.
using System;
using System.Configuration;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Configuration;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// The level the runtime runs at; the stand-in host boots straight to its level.
    /// </summary>
    public class RuntimeState : IRuntimeState
    {
        /// <summary>
        /// The appSetting that holds the version of the host that the site was installed or last upgraded with.
        /// </summary>
        public const string ConfigurationStatusKey = "umbracoConfigurationStatus";

        public RuntimeState(RuntimeLevel level) => Level = level;

        public RuntimeLevel Level { get; }

        /// <summary>
        /// The url of the site, taken from the first request that reaches it.
        /// </summary>
        public Uri ApplicationUrl { get; internal set; }

        /// <summary>
        /// Upgrade when the site's configured version differs from the host's version, else Run (the stand-in
        /// installs a new site at boot, so a site without a configured version runs).
        /// </summary>
        public static RuntimeLevel DetermineLevel()
        {
            var configured = ConfigurationManager.AppSettings[ConfigurationStatusKey];
            if (string.IsNullOrWhiteSpace(configured))
                return RuntimeLevel.Run;
            return IsConfiguredVersionCurrent() ? RuntimeLevel.Run : RuntimeLevel.Upgrade;
        }

        /// <summary>
        /// Gets whether the site's configured version is the host's version.
        /// </summary>
        internal static bool IsConfiguredVersionCurrent()
        {
            var configured = ConfigurationManager.AppSettings[ConfigurationStatusKey];
            return configured != null && SemVersion.TryParse(configured.Trim(), SemVersionStyles.Any, out var version) && version == UmbracoVersion.SemanticVersion;
        }
    }
}
