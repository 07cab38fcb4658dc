using System.Reflection;
using Semver;

namespace Umbraco.Deploy.Extensions
{
    internal static class AssemblyExtensions
    {
        /// <summary>
        /// Returns the AssemblyInformationalVersionAttribute
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        /// <remarks>
        /// We purposefully do not cache this because it can be modified at runtime for a hosted server
        /// </remarks>
        public static SemVersion GetInformationalVersion(this Assembly assembly)
        {
            // Read on every call; null when the attribute is missing.
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attribute == null)
                return null;

            // Parsed in non-strict mode; an unparsable value gives null rather than an exception.
            if (!SemVersion.TryParse(attribute.InformationalVersion, SemVersionStyles.Any, out SemVersion result))
                return null;

            return result;
        }
    }
}
