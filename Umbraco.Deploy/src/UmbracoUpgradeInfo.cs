/*
 * Pairs a previous and a current CMS version and reports a rise in the major number, or in the
 * minor number within the same major: 8.6.3 to 8.7.0 counts, while 8.6.3 to 8.6.9 does not.
 */
using Semver;

namespace Umbraco.Deploy
{
    internal class UmbracoUpgradeInfo
    {
        public SemVersion FromVersion { get; set; }

        public SemVersion CurrentVersion { get; set; }

        public bool HasUpgradedToNewMinor()
        {
            return (CurrentVersion.Major > FromVersion.Major || (CurrentVersion.Major == FromVersion.Major && CurrentVersion.Minor > FromVersion.Minor));
        }
    }
}
