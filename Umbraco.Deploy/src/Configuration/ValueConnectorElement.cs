/*
 * One value connector setting: an alias, which also keys it in its collection, and a type name
 * string.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class ValueConnectorElement : ConfigurationElement, IValueConnectorSetting
    {

        [ConfigurationProperty("alias")]
        public string Alias => (string)this["alias"];

        [ConfigurationProperty("type")]
        public string TypeName => (string)this["type"];
    }
}
