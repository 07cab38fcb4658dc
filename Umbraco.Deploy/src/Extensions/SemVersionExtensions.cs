using System.Linq;
using Semver;

namespace Umbraco.Deploy.Extensions
{
    public static class SemVersionExtensions
    {
        /// <summary>
        /// Gets a version without its build metadata and with its prerelease in lower case, so that
        /// comparisons ignore both.
        /// </summary>
        /// <returns>The version, or null for a null version.</returns>
        public static SemVersion ToLower(this SemVersion version)
        {
            if (version == null)
                return null;

            return new SemVersion(version.Major, version.Minor, version.Patch,
                version.PrereleaseIdentifiers.Select(x => x.Value.ToLowerInvariant()),
                Enumerable.Empty<string>());
        }
    }
}
