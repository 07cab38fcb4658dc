/*
 * Central store of string constants for Deploy Cloud, grouped into nested static classes so
 * callers write scoped names such as DeployCloudConstants.AppSettings.Value.MSMQ. The groups cover
 * the extraction category and outcome action names, app setting keys and values, environment
 * variable names, site extension folder and queue names, and MSMQ queue names.
 */
namespace Umbraco.Deploy.Cloud
{
    internal static class DeployCloudConstants
    {
        public const string DeployCloudExtractionsCategory = "DeployCloudExtractions";

        public const string DeployCloudRetryExtractions = "DeployCloudRetryExtractions";

        /// <summary>
        /// Four outcome action labels; the warning case's string is "Warning", not its member name
        /// "WarnedAction".
        /// </summary>
        public const string FailedAction = "Failed";
        public const string WarnedAction = "Warning";
        public const string SucceededAction = "Succeeded";
        public const string RetryAction = "Retry";

        internal static class AppSettings
        {
            public const string ForceSqlCe = "Umbraco.Deploy.LocalUseSqlCe";

            public const string Messaging = "Umbraco.Cloud.Deploy.Messaging";

            internal static class Value
            {
                public const string MSMQ = "MSMQ";
                public const string FileBased = "FileBased";
            }
        }

        /// <summary>
        /// Names follow Azure App Service conventions: app settings appear as environment variables
        /// prefixed APPSETTING_, and SQL Azure connection strings appear with SQLAZURECONNSTR_.
        /// </summary>
        internal static class KuduEnvironmentVariables
        {
            public const string Home = "HOME";
            public const string EnvironmentId = "APPSETTING_Umbraco.Cloud.EnvironmentId";
            public const string SiteIdentifier = "APPSETTING_Umbraco.Deploy.Cloud.SiteIdentifier";
            public const string WebsiteName = "APPSETTING_WEBSITE_SITE_NAME";
            public const string CloudPrefix = "APPSETTING_Umbraco.Cloud.";
            public const string SqlConnStrName = "SQLAZURECONNSTR_umbracoDbDSN";
        }

        internal static class KuduSiteExtension
        {
            public const string Folder = "UmbracoCloudDeploymentSiteExtension";
            public const string ParentFolder = "data";
            public const string InputQueue = "siteext-input-queue";
        }

        /// <summary>
        /// The values here equal the top-level category and action constants but are separate
        /// consts, so editing one set leaves the other unchanged.
        /// </summary>
        internal static class MsmqSettings
        {
            public const string SenderInputQueue = "concorde.mainservice.sender";
            public const string ReceiverInputQueue = "concorde.mainservice.receiver";

            public const string DeployCloudExtractionsCategory = "DeployCloudExtractions";

            public const string DeployCloudRetryExtractions = "DeployCloudRetryExtractions";

            public const string FailedAction = "Failed";
            public const string WarnedAction = "Warning";
            public const string SucceededAction = "Succeeded";
            public const string RetryAction = "Retry";
        }
    }
}
