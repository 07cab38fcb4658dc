/*
 * General base for value connectors that implement IValueConnector2. Derived classes supply the
 * alias list and the cache-taking conversions. The older three-argument overloads forward to those
 * with PassThroughCache.Instance, so both call styles reach the same implementation.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    public abstract class ValueConnectorBase : IValueConnector2
    {
        /// <summary>
        /// Because the target method is abstract, the supplied cache is the only difference between
        /// the old and new call paths.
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
