/*
 * Exposes the content-related deploy setting, which says which domain deployment operations are
 * allowed. It reads the allowDomainsDeploymentOperations attribute.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    // ReSharper disable once InconsistentNaming
    internal class ContentElement : ConfigurationElement
    {
        /// <summary>
        /// When the attribute is absent, the configuration system returns None.
        /// </summary>
        [ConfigurationProperty("allowDomainsDeploymentOperations", DefaultValue = DomainsDeploymentOperations.None)]
        public DomainsDeploymentOperations AllowDomainsDeploymentOperations => (DomainsDeploymentOperations)this["allowDomainsDeploymentOperations"];
    }
}
