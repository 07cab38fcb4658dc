/*
 * Works out once, at construction, which cloud environment the process runs in. Local mode is
 * chosen when no cloud-style environment variable exists, when the selected id value is not a
 * GUID, or when the config's project id is empty. Otherwise the parsed id must match exactly one
 * configured workspace, whose type, name, id and URL fill the properties. In local mode Id, Name,
 * Type and Uri stay null. IsRunningHosted is always the negation of IsRunningLocal, and SetUri can
 * later replace the Uri.
 */
namespace Umbraco.Deploy.Environments
{
    using System;
    using System.Collections;
    using System.Linq;
    using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
    using Umbraco.Deploy.Configuration;

    public class UmbracoCloudCurrentEnvironmentInfo : ICurrentEnvironmentInfo
    {
        public UmbracoCloudCurrentEnvironmentInfo(IDeploySettings deploySettings, IDeployCloudConfig deployConfig)
        {
            if (deploySettings == null)
            {
                throw new ArgumentNullException("deploySettings");
            }

            Guid environmentId;
            string environmentName = null;

            var siteVariables = Environment.GetEnvironmentVariables()
                .OfType<DictionaryEntry>()
                .ToArray();

            // Example: if only APPSETTING_WEBSITE_SITE_NAME is set, to a non-GUID site name, this
            // check passes but the parse below fails, so the site runs as Local.
            if (!siteVariables.Any(x => x.Key.ToString().StartsWith("APPSETTING_Umbraco.Cloud.") || x.Key.Equals("APPSETTING_WEBSITE_SITE_NAME")))
            {
                environmentId = Guid.Empty;
                environmentName = "Local";
            }
            else if (!Guid.TryParse(DoOrderedSelection(), out Guid copyOfEnvId))
            {
                environmentId = Guid.Empty;
                environmentName = "Local";
            }
            else if (deployConfig.Id == Guid.Empty)
            {
                environmentId = Guid.Empty;
                environmentName = "Local";
            }
            else
            {
                environmentId = copyOfEnvId;

                // The workspace name only feeds the Local test below. An unknown id falls back to
                // its string form, so the id is not empty and not Local, and the SingleOrDefault
                // lookup then finds nothing and throws.
                var workspace = deployConfig.Workspaces.FirstOrDefault(x => x.Id == environmentId);

                environmentName = workspace != null ? workspace.Name : environmentId.ToString();
            }

            // Every local branch above sets both the empty GUID and the name Local, so this
            // returns early for all of them with only IsRunningLocal set.
            if (IsRunningLocally(environmentId, environmentName))
            {
                IsRunningLocal = true;
                return;
            }

            // SingleOrDefault also throws when two workspaces share the same id.
            var environment = deployConfig.Workspaces.SingleOrDefault(x => x.Id.Equals(environmentId));
            if (environment == null)
            {
                throw new InvalidOperationException(string.Format("Unable to determine environment by its id {0}", environmentId));
            }

            Type = environment.Type;
            Name = environment.Name;
            Id = environment.Id.ToString();
            IsRunningLocal = false;
            // Throws if the workspace URL is null or not a valid absolute URI.
            Uri = new Uri(environment.Url);
        }

        public string Id { get; }

        public bool IsRunningHosted => !IsRunningLocal;

        public bool IsRunningLocal { get; }

        public string Name { get; }

        public string Type { get; }

        public Uri Uri
        {
            get;
            private set;
        }

        /// <summary>
        /// Only non-null values are accepted; this is the one way to change Uri after construction.
        /// </summary>
        public void SetUri(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            this.Uri = uri;
        }

        private static bool IsRunningLocally(Guid siteIdentifier, string environmentName)
        {
            return siteIdentifier == Guid.Empty && environmentName.Equals("Local");
        }

        /// <summary>
        /// Selection order is the cloud environment id, then the older site identifier override,
        /// then the site name. The first non-empty value wins, and when all three are missing the
        /// result is null.
        /// </summary>
        private static string DoOrderedSelection()
        {
            string copyOfEnvironmentId = Environment.GetEnvironmentVariable("APPSETTING_Umbraco.Cloud.EnvironmentId");

            if (!string.IsNullOrEmpty(copyOfEnvironmentId))
            {
                return copyOfEnvironmentId;
            }

            // Preserving this for backwards compatibility - potentially users might have manually set this
            string siteIdentifierOverride = Environment.GetEnvironmentVariable("APPSETTING_Umbraco.Deploy.Cloud.SiteIdentifier");

            if (!string.IsNullOrEmpty(siteIdentifierOverride))
            {
                return siteIdentifierOverride;
            }

            return Environment.GetEnvironmentVariable("APPSETTING_WEBSITE_SITE_NAME");
        }
    }
}
