/*
 * Resolves a site root from an AppDomain's base directory. The path is made to end in a backslash,
 * turned into a local path, and its directory name is taken, which drops the trailing separator.
 */
namespace Umbraco.Deploy.Cloud
{
    using System;
    using System.IO;
    using System.Linq;

    internal static class PathExtensions
    {
        public static string GetRootDirectory(this AppDomain appDomain)
        {
            var rootPath = appDomain.BaseDirectory;
            var physPath = Path.GetDirectoryName((rootPath.EndsWith("\\") ? new Uri(rootPath) : new Uri(rootPath + "\\")).LocalPath);

            if (string.IsNullOrEmpty(physPath))
            {
                throw new DirectoryNotFoundException("No root directory could be resolved. Please ensure that your Umbraco solution is correctly configured.");
            }

            // Cuts everything from the first segment exactly equal to bin onward. Example:
            // C:\site\bin\Debug\ gives C:\site\bin\Debug, split into C:, site, bin and Debug;
            // removing from index 2 leaves C:\site.
            var split = physPath.Split(new[] { '\\' }).ToList();
            if (split.Contains("bin"))
            {
                var indexOfFirstBin = split.IndexOf("bin");
                var numberToCut = split.Count - indexOfFirstBin;

                split.RemoveRange(indexOfFirstBin, numberToCut);

                return string.Join("\\", split);
            }

            return physPath;
        }
    }
}
