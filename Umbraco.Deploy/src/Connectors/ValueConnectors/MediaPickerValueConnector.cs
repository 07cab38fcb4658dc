using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Handles mediapicker
    /// </summary>
    public class MediaPickerValueConnector : MediaPickerValueConnectorBase2
    {
        /// <inheritdoc />
        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
            => ToArtifactWithCsvDataFormat(value, dependencies);

        /// <inheritdoc />
        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
            => value;

        /// <inheritdoc />
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { Constants.PropertyEditors.Aliases.MediaPicker };
    }
}
