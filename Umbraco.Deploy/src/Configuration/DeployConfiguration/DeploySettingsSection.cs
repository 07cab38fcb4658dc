/*
 * Maps the settings XML section onto typed properties that DeploySettings reads after casting the
 * result of GetSection to this type. It offers one child element each for deploy, content, forms,
 * dictionary and members settings, plus three collections for excluded entity types, relation
 * types and value connectors. Each property reads the System.Configuration property bag by name,
 * so the string in its ConfigurationProperty attribute and the one in its indexer must match, or
 * the read returns nothing.
 */
using System.Configuration;
using System.ComponentModel;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class DeploySettingsSection : ConfigurationSection
    {
        [ConfigurationProperty("xmlns")]
        public string XmlNamespace => (string)this["xmlns"];

        [ConfigurationProperty("deploy")]
        public DeployElement DeploySection => (DeployElement)this["deploy"];

        [ConfigurationProperty("content")]
        public ContentElement ContentSection => (ContentElement)this["content"];

        [ConfigurationProperty("forms")]
        public FormsElement FormsSection => (FormsElement)this["forms"];

        [ConfigurationProperty("dictionary")]
        public DictionaryElement DictionarySection => (DictionaryElement)this["dictionary"];

        [ConfigurationProperty("members")]
        public MembersElement MembersSection => (MembersElement)this["members"];

        /// <summary>
        /// Entries are written as &lt;add type="..."/&gt;, created through
        /// ExcludedEntityTypeElementCollection.CreateNewElement and keyed by type.
        /// </summary>
        [ConfigurationProperty("excludedEntityTypes", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ExcludedEntityTypeElementCollection), AddItemName = "add")]

        public ExcludedEntityTypeElementCollection ExcludedEntityTypeCollection => (ExcludedEntityTypeElementCollection)this["excludedEntityTypes"];

        /// <summary>
        /// Entries are written as &lt;relationType alias="..." mode="..."/&gt; and keyed by alias
        /// in RelationTypeElementCollection.
        /// </summary>
        [ConfigurationProperty("relationTypes", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(RelationTypeElementCollection), AddItemName = "relationType")]
        public RelationTypeElementCollection RelationTypeCollection => (RelationTypeElementCollection)this["relationTypes"];

        /// <summary>
        /// Entries are written as &lt;valueConnector alias="..." type="..."/&gt; and keyed by alias
        /// in ValueConnectorElementCollection.
        /// </summary>
        [ConfigurationProperty("valueConnectors", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ValueConnectorElementCollection), AddItemName = "valueConnector")]
        public ValueConnectorElementCollection ValueConnectorCollection => (ValueConnectorElementCollection)this["valueConnectors"];

        public class ExcludedEntityType : ConfigurationElement
        {
            [ConfigurationProperty("type")]
            public string Type => (string)this["type"];
        }

        public class RelationType : ConfigurationElement
        {
            [ConfigurationProperty("alias")]
            public string Alias => (string)this["alias"];

            /// <summary>
            /// The mode text is converted to Core.RelationMode through
            /// CaseInsensitiveEnumConverter.
            /// </summary>
            [ConfigurationProperty("mode")]
            [TypeConverter(typeof(CaseInsensitiveEnumConverter<Core.RelationMode>))]
            public Core.RelationMode Mode => (Core.RelationMode)this["mode"];
        }

        public class ValueConnector : ConfigurationElement
        {
            [ConfigurationProperty("alias")]
            public string Alias => (string)this["alias"];

            [ConfigurationProperty("type")]
            public string TypeName => (string)this["type"];
        }
    }
}
