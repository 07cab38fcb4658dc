/*
 * One excluded entity type, read from the type attribute of an add element.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class ExcludedEntityTypeElement : ConfigurationElement, IExcludedEntityTypeSetting
    {

        [ConfigurationProperty("type")]
        public string Type => (string)this["type"];
    }
}
