/*
 * One relation type entry: alias keys it in RelationTypeElementCollection, and the mode attribute
 * is converted to RelationMode through CaseInsensitiveEnumConverter.
 */
using System.Configuration;
using System.ComponentModel;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class RelationTypeElement : ConfigurationElement, IRelationTypeSetting
    {
        [ConfigurationProperty("alias")]
        public string Alias => (string)this["alias"];

        [ConfigurationProperty("mode")]
        [TypeConverter(typeof(CaseInsensitiveEnumConverter<RelationMode>))]
        public RelationMode Mode => (RelationMode)this["mode"];
    }
}
