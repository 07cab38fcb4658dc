/*
 * One excluded-entity-type entry; its type attribute is both the setting's value and its key in
 * the owning collection.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class ExcludedEntityTypeElement : ConfigurationElement, IExcludedEntityTypeSetting
    {
        [ConfigurationProperty("type")]
        public string Type => (string)this["type"];
    }
}
