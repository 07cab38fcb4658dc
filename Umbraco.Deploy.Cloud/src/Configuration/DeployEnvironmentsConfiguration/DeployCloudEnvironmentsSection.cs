using System;
using System.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration
{
    public class DeployCloudEnvironmentsSection : DeployEnvironmentsSection, IDeployCloudConfig
    {
        /// <summary>
        /// Configuration sections are created through reflection, so a parameterless constructor
        /// must exist.
        /// </summary>
        protected DeployCloudEnvironmentsSection() // need to be new-able for reflection
        { }

        #region Factory

        /// <summary>
        /// Gets the named section, or throws.
        /// </summary>
        /// <returns>The named section.</returns>
        public static IDeployCloudConfig Get() => ConfigurationManager.GetSection("umbraco.deploy/environments") as DeployCloudEnvironmentsSection
            ?? throw new ConfigurationErrorsException("Could not find UmbracoDeploy.config. Make sure the file exists, and is registered as a section in web.config?");
        #endregion

        public bool LiveEditingEnabled
        {
            get
            {
                // A missing value or one that is not a boolean enables live editing; only a value
                // that parses as false turns it off.
                var value = ConfigurationManager.AppSettings["UmbracoCloud.LiveEditingEnabled"];
                if (value == null) return true;
                // For example, "no" enables live editing, and "False" disables it.
                return !bool.TryParse(value, out var result) || result;
            }
        }

        // strict typed properties on top of other strict typed properties ;-(

        [ConfigurationProperty("id")]
        public Guid Id => Guid.Parse(this["id"].ToString());

        /// <summary>
        /// Throws when the id attribute is missing or is not a GUID, and this runs on every read.
        /// </summary>
        [ConfigurationProperty("name")]
        public string Name => (string)this["name"];

        [ConfigurationProperty("alias")]
        public string Alias => (string)this["alias"];

        [ConfigurationProperty("type")]
        public string Type => (string)this["type"];

        [ConfigurationProperty("color")]
        public string Color => (string)this["color"];

        [ConfigurationProperty("url")]
        public string Url => (string)this["url"];

        /// <summary>
        /// An empty value means no baseline stage is created.
        /// </summary>
        [ConfigurationProperty("upstream")]
        public string Upstream => (string)this["upstream"];

        /// <summary>
        /// If this is set then the date determines the date that the Umbraco Cloud trial expires
        /// </summary>
        [ConfigurationProperty("trialExpireDate")]
        public string TrialExpireDate => (string)this["trialExpireDate"];
    }
}
