/*
 * One configured relation type: its alias, which also keys it in the collection, and a mode parsed
 * from text by the named enum converter.
 */
using System.ComponentModel;
using System.Configuration;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Configuration
{
    internal class RelationTypeElement : ConfigurationElement, IRelationTypeSetting
    {

        [ConfigurationProperty("alias")]
        public string Alias => (string)this["alias"];

        /// <inheritdoc />
        [ConfigurationProperty("mode")]
        [TypeConverter(typeof(CaseInsensitiveEnumConverter<RelationMode>))]
        public RelationMode Mode => (RelationMode)this["mode"];
    }
}
