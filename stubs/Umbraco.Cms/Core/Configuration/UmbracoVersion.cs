// Stand-in for the host CMS: the version of the host.
using System;
using Semver;

namespace Umbraco.Core.Configuration
{
    /// <summary>
    /// The version of the host that the stand-in stands for.
    /// </summary>
    public static class UmbracoVersion
    {
        /// <summary>
        /// Gets the version of the host.
        /// </summary>
        public static Version Current { get; } = new Version(8, 18, 0);

        /// <summary>
        /// Gets the semantic version of the host.
        /// </summary>
        public static SemVersion SemanticVersion { get; } = new SemVersion(Current.Major, Current.Minor, Current.Build);
    }
}
