// Stand-in for the host CMS: maps virtual paths of the site to physical paths.
using System;
using System.IO;
using System.Web.Hosting;

namespace Umbraco.Core.IO
{
    public static class IOHelper
    {
        /// <summary>
        /// Maps a virtual path (~/x, /x or x, relative to the site root) to a physical path. Uses the hosting
        /// environment when it can map, else the root of the application (the site folder, or the base
        /// directory of the application domain when not hosted).
        /// </summary>
        public static string MapPath(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));

            if (HostingEnvironment.IsHosted)
            {
                try
                {
                    var mapped = HostingEnvironment.MapPath(path.StartsWith("~") || path.StartsWith("/") ? path : "~/" + path);
                    if (!string.IsNullOrEmpty(mapped)) return mapped;
                }
                catch (Exception)
                {
                    // no request to map with: use the application root
                }
            }

            var root = RootPath;
            var relative = path.TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return relative.Length == 0 ? root.TrimEnd(Path.DirectorySeparatorChar) : Path.Combine(root, relative);
        }

        /// <summary>
        /// Gets the physical root of the site.
        /// </summary>
        public static string RootPath
            => (HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : null)
               ?? AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// The virtual paths of the site's folders.
    /// </summary>
    public static class SystemDirectories
    {
        public static string Config => "~/config";

        public static string Data => "~/App_Data";

        public static string AppPlugins => "~/App_Plugins";

        public static string MvcViews => "~/Views";

        public static string PartialViews => MvcViews + "/Partials";

        public static string MacroPartials => MvcViews + "/MacroPartials";

        public static string Scripts => "~/scripts";

        public static string Css => "~/css";

        public static string Media => "~/media";
    }
}
