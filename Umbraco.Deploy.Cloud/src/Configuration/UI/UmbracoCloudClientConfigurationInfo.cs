namespace Umbraco.Deploy.Cloud.Configuration.UI
{
    /// <summary>
    /// Adds project and trial details to the settings the admin screens receive.
    /// </summary>
    public class UmbracoCloudClientConfigurationInfo : Umbraco.Deploy.Configuration.UI.ClientConfigurationInfo
    {
        /// <summary>
        /// Gets or sets a value indicating whether the current project is running a trial
        /// </summary>
        public bool IsTrial { get; set; }

        /// <summary>
        /// Gets or sets a value indicating how many days until the trial expires
        /// </summary>
        public double TrialExpireInDays { get; set; }

        /// <summary>
        /// Gets or sets the project name
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the Cloud API project id
        /// </summary>
        public string ProjectId { get; set; }

        /// <summary>
        /// Gets or sets the project alias
        /// </summary>
        public string ProjectAlias { get; set; }

        /// <summary>
        /// Gets or sets the project URL used in Umbraco cloud
        /// </summary>
        public string ProjectUrl { get; set; }

        /// <summary>
        /// Gets or sets the upstream server URL
        /// </summary>
        public string UpstreamUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the current project is "headless"
        /// </summary>
        public bool IsHeadless { get; set; }
    }
}
