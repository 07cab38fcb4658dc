/*
 * For content picker data types, records the configured start node as an Exist dependency and then
 * serializes the configuration through the base class.
 */
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides a content picker data type configuration connector.
    /// </summary>
    public class ContentPickerDataTypeConfigurationConnector : DataTypeConfigurationConnectorBase2
    {
        /// <summary>
        /// When no start node is configured, no dependency is added and the configuration is
        /// serialized unchanged.
        /// </summary>
        public override string ToArtifact(IDataType datatype, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // pre values
            var config = datatype.ConfigurationAs<Web.PropertyEditors.ContentPickerConfiguration>();

            // add dependencies
            if (config.StartNodeId != null)
                dependencies.Add(new ArtifactDependency(config.StartNodeId, false, ArtifactDependencyMode.Exist));

            return base.ToArtifact(datatype, dependencies, contextCache);
        }

        /// <summary>
        /// Only data types using this editor alias are handled here.
        /// </summary>
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "Umbraco.ContentPicker" };
    }
}
