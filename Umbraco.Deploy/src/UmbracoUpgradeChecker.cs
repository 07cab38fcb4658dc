/*
 * Keeps the last seen Umbraco CMS version in the key-value store under a fixed key. Each call
 * reports that stored version together with the current one and then stores the current one. A
 * missing or empty stored value counts as a first install, so both reported versions equal the
 * current one.
 */
using Semver;
using Umbraco.Core;
using Umbraco.Core.Services;

namespace Umbraco.Deploy
{
    internal class UmbracoUpgradeChecker
    {
        public const string UmbracoCmsVersionKey = "Umbraco.Deploy+UmbracoCmsVersion";
        private readonly IKeyValueService _keyValueService;

        public UmbracoUpgradeChecker(IKeyValueService keyValueService)
        {
            _keyValueService = keyValueService;
        }

        public UmbracoUpgradeInfo GetAndUpdateUmbracoUpgradeInfo(SemVersion currentVersion)
        {
            string strFromVersion = _keyValueService.GetValue(UmbracoCmsVersionKey);

            // Keep track of the setting so we can check the Umbraco CMS version compared to the version counts
            if (string.IsNullOrEmpty(strFromVersion))
            {
                // Assume first install/rather not make assumptions or block
                _keyValueService.SetValue(UmbracoCmsVersionKey, currentVersion.ToSemanticString());
                return new UmbracoUpgradeInfo
                {
                    FromVersion = currentVersion,
                    CurrentVersion = currentVersion
                };
            }

            // Parse throws if the stored text is not a valid semantic version. Example: with 8.6.0
            // stored and a current version of 8.7.1, the call returns From 8.6.0 and rewrites the
            // store to 8.7.1; a repeat call then returns 8.7.1 for both.
            SemVersion fromVersion= SemVersion.Parse(strFromVersion);
            if (fromVersion != currentVersion)
            {
                _keyValueService.SetValue(UmbracoCmsVersionKey, currentVersion.ToSemanticString());
            }

            return new UmbracoUpgradeInfo
            {
                FromVersion = fromVersion,
                CurrentVersion = currentVersion
            };
        }
    }
}
