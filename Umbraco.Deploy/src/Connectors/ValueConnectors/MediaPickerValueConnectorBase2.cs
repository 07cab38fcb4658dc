/*
 * Base for media picker connectors that adds the IValueConnector2 contract to the comma-separated
 * Udi handling it inherits. The overloads without a cache forward to the abstract cache-taking
 * methods with PassThroughCache.Instance. Derived classes therefore implement only the
 * four-argument versions and the alias list.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    public abstract class MediaPickerValueConnectorBase2 : MediaPickerValueConnectorBase, IValueConnector2
    {
        /// <summary>
        /// Callers of the older signature still reach the derived implementation. The only
        /// difference is that the cache argument is supplied here.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public object FromArtifact(string value, PropertyType propertyType, object currentValue) => FromArtifact(value, propertyType, currentValue, PassThroughCache.Instance);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies) => ToArtifact(value, propertyType, dependencies, PassThroughCache.Instance);

        /// <inheritdoc />
        public abstract IEnumerable<string> PropertyEditorAliases { get; }
        /// <inheritdoc />
        public abstract object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache);
        /// <inheritdoc />
        public abstract string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache);
    }
}
