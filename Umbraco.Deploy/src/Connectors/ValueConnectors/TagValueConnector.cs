using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Handles tags
    /// </summary>
    /// <remarks>
    /// We need this to be disabled so that we can enable the new serialization variant in another composer
    /// </remarks>
    [HideFromTypeFinder]
    [Obsolete("This custom converter is not required and will be removed in a future version.")]
    public class TagValueConnector : ValueConnectorBase
    {
        // That's the default DefaultValueConnector that will handle the serialization
        private readonly DefaultValueConnector _valueConnector = new DefaultValueConnector();

        /// <inheritdoc />
        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
           => _valueConnector.ToArtifact(value, propertyType, dependencies, contextCache);

        /// <inheritdoc />
        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
            => _valueConnector.FromArtifact(value, propertyType, currentValue, contextCache);

        /// <inheritdoc />
        public sealed override IEnumerable<string> PropertyEditorAliases { get; } = new[] { Constants.PropertyEditors.Aliases.Tags };
    }
}
