// Stand-in for the host CMS: the global settings, read from the site's appSettings.
using System;
using System.Configuration;
using System.Web;
using System.Web.Hosting;

namespace Umbraco.Core.Configuration
{
    /// <summary>
    /// The global settings of the host.
    /// </summary>
    public interface IGlobalSettings
    {
        /// <summary>
        /// Gets the absolute virtual path of the back-office, e.g. /umbraco.
        /// </summary>
        string Path { get; }
    }

    /// <summary>
    /// Global settings read from the appSettings: <c>umbracoPath</c> (default ~/umbraco).
    /// </summary>
    public class GlobalSettings : IGlobalSettings
    {
        public string Path
        {
            get
            {
                var path = ConfigurationManager.AppSettings["umbracoPath"];
                if (string.IsNullOrWhiteSpace(path)) path = "~/umbraco";
                path = path.TrimEnd('/');
                if (!path.StartsWith("~")) return path.StartsWith("/") ? path : "/" + path;
                return HostingEnvironment.IsHosted
                    ? VirtualPathUtility.ToAbsolute(path)
                    : path.Substring(1);
            }
        }
    }

    public static class GlobalSettingsExtensions
    {
        /// <summary>
        /// Gets the name of the back-office MVC area: the last segment of the back-office path, e.g. umbraco.
        /// </summary>
        public static string GetUmbracoMvcArea(this IGlobalSettings globalSettings)
        {
            if (globalSettings == null) throw new ArgumentNullException(nameof(globalSettings));
            var path = globalSettings.Path.TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
        }
    }
}
