/*
 * Reads the umbraco.deploy/environments configuration section and exposes its environment entries
 * as workspaces. Get looks the section up through ConfigurationManager and throws a configuration
 * error when it cannot be found. Each child element named environment becomes a WorkspaceElement
 * inside the default, unnamed collection, keyed by its name.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration
{
    public class DeployEnvironmentsSection : ConfigurationSection, IDeployConfig
    {
        public const string SectionName = "umbraco.deploy/environments";

        //
        // Required by the configuration system.
        //
        protected DeployEnvironmentsSection()
        { }

        //
        // Gets the current configuration.
        //
        public static IDeployConfig Get()
        {
            // The type test also fails when the section name is registered with some other handler
            // type, and that case raises the same error.
            if (!(ConfigurationManager.GetSection(SectionName) is DeployEnvironmentsSection section))
            {
                throw new ConfigurationErrorsException("Could not find UmbracoDeploy.config. Make sure the file exists, and is registered as a section in web.config?");
            }

            return section;
        }

        //
        // Gets the value of the 'xmlns' property.
        //
        [ConfigurationProperty("xmlns")]
        public string XmlNamespace => (string)this["xmlns"];

        /// <summary>
        /// Returns null when the collection is null. Otherwise it returns a new list of the
        /// elements the collection recorded as it read them.
        /// </summary>
        public IEnumerable<IWorkspace> Workspaces => WorkspaceCollection?.ToList();

        //
        // Gets a collection of environmentData objects.
        //
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(WorkspaceCollection), AddItemName = "environment")]
        public WorkspaceCollection WorkspaceCollection => (WorkspaceCollection)this[""];
    }
}
