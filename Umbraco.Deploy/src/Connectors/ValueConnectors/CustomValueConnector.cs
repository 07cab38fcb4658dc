/*
 * Turns a pair of supplied functions into a value connector. ToArtifact and FromArtifact pass
 * their arguments straight to the matching delegate and never give it the context cache. The alias
 * list is empty, and the HideFromTypeFinder attribute keeps type scanning from picking up this
 * class, so instances have to be built with their delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Used to support any wrapped package value converters
    /// </summary>
    [HideFromTypeFinder] // cannot be discovered because ctor has arguments
    internal class CustomValueConnector : ValueConnectorBase
    {
        /// <summary>
        /// Gets the value, the property type and the dependency collection. Any dependencies must
        /// be added by this function itself.
        /// </summary>
        private readonly Func<object, PropertyType, ICollection<ArtifactDependency>, string> _toArtifact;

        /// <summary>
        /// Returns a string, so FromArtifact only ever hands back a string or null, never another
        /// object type.
        /// </summary>
        private readonly Func<string, PropertyType, object, string> _fromArtifact;

        /// <inheritdoc />
        public sealed override IEnumerable<string> PropertyEditorAliases { get; } = Enumerable.Empty<string>();
        
        /// <summary>
        /// Both delegates are stored exactly as given and called without a check, so they must be
        /// non-null.
        /// </summary>
        public CustomValueConnector(Func<object, PropertyType, ICollection<ArtifactDependency>, string> toArtifact, Func<string, PropertyType, object, string> fromArtifact)
        {
            _toArtifact = toArtifact;
            _fromArtifact = fromArtifact;
        }

        #region Sync

        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            return _toArtifact(value, propertyType, dependencies);
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            return _fromArtifact(value, propertyType, currentValue);
        }

        #endregion
    }
}
