/*
 * Exposes the umbraco.deploy/environments configuration section as one IDeployConfig, loaded once
 * when the type is first used. Attributes are read straight from the section, and child
 * environment elements are built by WorkspaceCollection and returned as a list by Workspaces.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Umbraco.Deploy.Configuration
{
    public class DeployEnvironmentsSection : ConfigurationSection, IDeployConfig
    {
        private const string SectionName = "umbraco.deploy/environments";

        private DeployEnvironmentsSection()
        {}

        /// <summary>
        /// Runs once per type. If the section is missing or is not this type, the as-cast gives
        /// null, and callers see the thrown error wrapped in a TypeInitializationException.
        /// </summary>
        static DeployEnvironmentsSection()
        {
            Instance = ConfigurationManager.GetSection(SectionName) as DeployEnvironmentsSection;
            if (Instance == null)
                throw new ConfigurationErrorsException("Could not find UmbracoDeploy.config. Make sure the file exists, and is registered as a section in web.config?");
        }

        public static IDeployConfig Instance { get; }

        [ConfigurationProperty("xmlns")]
        public string XmlNamespace => (string)this["xmlns"];

        [ConfigurationProperty("id")]
        public System.Guid Id => System.Guid.Parse(this["id"].ToString());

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

        [ConfigurationProperty("upstream")]
        public string Upstream => (string)this["upstream"];

        [ConfigurationProperty("trialExpireDate")]
        public string TrialExpireDate => (string)this["trialExpireDate"];

        public IEnumerable<WorkspaceElement> Workspaces
        {
            get
            {
                var workspace = WorkspaceCollection;
                // ToList copies the collection's typed enumeration into a new list, so callers get
                // a separate list rather than the collection itself.
                return workspace == null ? null : workspace.ToList();
            }
        }

        /// <summary>
        /// The empty name together with IsDefaultCollection lets environment elements sit directly
        /// inside the section element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(WorkspaceCollection), AddItemName = "environment")]
        public WorkspaceCollection WorkspaceCollection => (WorkspaceCollection)this[""];
    }
}
