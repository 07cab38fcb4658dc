/*
 * Maps the Deploy settings XML section onto typed properties: the deploy and forms child elements
 * plus three collections, each read through the indexer by its configured name. DeploySettings
 * reads this once and copies the values out.
 */
using System.ComponentModel;
using System.Configuration;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Configuration
{
    internal class DeploySettingsSection : ConfigurationSection
    {

        /// <summary>
        /// Exposes the section's xmlns attribute as plain text.
        /// </summary>
        [ConfigurationProperty("xmlns")]
        public string XmlNamespace => (string)this["xmlns"];

        /// <summary>
        /// Source of the edition, Kabum, timeout and cache values copied by DeploySettings.
        /// </summary>
        [ConfigurationProperty("deploy")]
        public DeployElement DeploySection => (DeployElement)this["deploy"];

        /// <summary>
        /// Read for TransferFormsAsContent.
        /// </summary>
        [ConfigurationProperty("forms")]
        public FormsElement FormsSection => (FormsElement)this["forms"];

        /// <summary>
        /// Items are added as add child elements carrying a type attribute; they are built by
        /// ExcludedEntityTypeElementCollection.
        /// </summary>
        [ConfigurationProperty("excludedEntityTypes", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ExcludedEntityTypeElementCollection), AddItemName = "add")]
        public ExcludedEntityTypeElementCollection ExcludedEntityTypeCollection => (ExcludedEntityTypeElementCollection)this["excludedEntityTypes"];

        public class ExcludedEntityType : ConfigurationElement
        {

            [ConfigurationProperty("type")]
            public string Type => (string)this["type"];

        }

        /// <summary>
        /// Each item is a relationType child element with alias and mode attributes, built by
        /// RelationTypeElementCollection.
        /// </summary>
        [ConfigurationProperty("relationTypes", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(RelationTypeElementCollection), AddItemName = "relationType")]
        public RelationTypeElementCollection RelationTypeCollection => (RelationTypeElementCollection)this["relationTypes"];

        public class RelationType : ConfigurationElement
        {

            [ConfigurationProperty("alias")]
            public string Alias => (string)this["alias"];

            /// <inheritdoc />
            [ConfigurationProperty("mode")]
            [TypeConverter(typeof(CaseInsensitiveEnumConverter<RelationMode>))]
            public RelationMode Mode => (RelationMode)this["mode"];

        }

        /// <summary>
        /// Each item is a valueConnector child element with alias and type attributes, built by
        /// ValueConnectorElementCollection.
        /// </summary>
        [ConfigurationProperty("valueConnectors", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ValueConnectorElementCollection), AddItemName = "valueConnector")]
        public ValueConnectorElementCollection ValueConnectorCollection => (ValueConnectorElementCollection)this["valueConnectors"];

        public class ValueConnector : ConfigurationElement
        {

            [ConfigurationProperty("alias")]
            public string Alias => (string)this["alias"];

            [ConfigurationProperty("type")]
            public string TypeName => (string)this["type"];
        }

    }
}
