using System;
using System.Configuration;
using System.Linq;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Cloud
{
    /// <summary>
    /// Gets information about the current site when hosted on an Umbraco Cloud project.
    /// </summary>
    internal static class CloudInfos
    {
        /// <summary>
        /// Values are computed once per AppDomain, so changes to environment variables or config
        /// after first access are not seen until restart.
        /// </summary>
        static CloudInfos()
        {
            // IsDebug is fixed to false here, so the app-setting branch below never runs and
            // PortalUrl is never assigned.
            IsDebug = false;

            if (IsDebug)
            {
                // activate debug on the machine to simulate cloud
                IsRunningOnCloud = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.CloudInfos.IsRunningOnCloud"] == "true";
                IsSqlAzure = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.CloudInfos.IsSqlAzure"] == "true";
                EnvironmentName = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.CloudInfos.EnvironmentName"];
                // Guid.Parse throws on a missing or malformed setting, which would make the type
                // initializer fail.
                SiteIdentifier = Guid.Parse(ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.CloudInfos.SiteIdentifier"]);
                PortalUrl = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.CloudInfos.PortalUrl"];
            }
            else
            {
                // is cloud edition
                if (Configuration.DeployConfiguration.DeploySettings.Get().Edition != Edition.Cloud)
                    IsRunningOnCloud = false;
                else
                {
                    // for real: look at the environment - see https://our.umbraco.org/documentation/getting-started/Setup/UaaS/
                    var vars = Environment.GetEnvironmentVariables().OfType<System.Collections.DictionaryEntry>().ToArray();
                    // Only the presence of this variable is checked, not its value.
                    IsRunningOnCloud = vars.Any(x => x.Key.Equals("APPSETTING_WEBSITE_NODE_DEFAULT_VERSION"));
                }

                // Off Cloud the site always reports as "Local" with an empty identifier and no
                // SqlAzure database.
                if (!IsRunningOnCloud)
                {
                    SiteIdentifier = Guid.Empty;
                    EnvironmentName = "Local";
                    IsSqlAzure = false;
                }
                else
                {
                    // get the site identifier - is the app pool id
                    Guid siteIdentifier;
                    // A missing or unparseable app pool id falls back to "Local" rather than
                    // failing.
                    if (!Guid.TryParse(Environment.GetEnvironmentVariable("APP_POOL_ID"), out siteIdentifier))
                    {
                        SiteIdentifier = Guid.Empty;
                        EnvironmentName = "Local";
                    }
                    else if (DeployEnvironmentsSection.Get().Id == Guid.Empty)
                    {
                        SiteIdentifier = Guid.Empty;
                        EnvironmentName = "Local";
                    }
                    else
                    {
                        SiteIdentifier = siteIdentifier;
                        var ws = DeployEnvironmentsSection.Get().Workspaces.FirstOrDefault(x => x.Id == siteIdentifier);
                        // With no matching workspace the GUID text is used as the name, e.g.
                        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
                        EnvironmentName = ws != null ? ws.Name : siteIdentifier.ToString();
                    }

                    var vars = Environment.GetEnvironmentVariables().OfType<System.Collections.DictionaryEntry>().ToArray();
                    // SqlAzure is detected from the connection string variable's presence alone,
                    // independent of the site identifier result.
                    IsSqlAzure = vars.Any(x => x.Key.Equals("SQLAZURECONNSTR_umbracoDbDSN"));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instance is running on Umbraco Cloud.
        /// </summary>
        public static bool IsRunningOnCloud { get; }

        /// <summary>
        /// Gets a value indicating whether the database is an SqlAzure database.
        /// </summary>
        public static bool IsSqlAzure { get; }

        /// <summary>
        /// Gets the site's environment name.
        /// </summary>
        public static string EnvironmentName { get; }

        /// <summary>
        /// Gets the site's identifier.
        /// </summary>
        public static Guid SiteIdentifier { get; }

        /// <summary>
        /// Gets the URL of the portal hosting the site.
        /// </summary>
        public static string PortalUrl { get; }

        public static bool IsDebug { get; }
    }
}
