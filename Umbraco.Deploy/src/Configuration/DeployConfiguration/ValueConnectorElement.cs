/*
 * One value connector entry: alias keys it in ValueConnectorElementCollection, and the type
 * attribute is exposed as TypeName.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class ValueConnectorElement : ConfigurationElement, IValueConnectorSetting
    {
        [ConfigurationProperty("alias")]
        public string Alias => (string)this["alias"];

        [ConfigurationProperty("type")]
        public string TypeName => (string)this["type"];
    }
}
