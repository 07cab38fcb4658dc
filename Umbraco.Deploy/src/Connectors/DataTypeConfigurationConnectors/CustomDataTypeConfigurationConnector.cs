/*
 * Adapts a pair of caller-supplied delegates into a data type configuration connector. The
 * IContextCache overloads call the delegates directly and drop the cache. The obsolete overloads
 * forward to them with PassThroughCache.Instance, so both paths end at the same delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.PropertyEditors;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Kept out of type scanning, since an instance needs its delegates passed to the constructor.
    /// </summary>
    [HideFromTypeFinder]
    internal class CustomDataTypeConfigurationConnector : IDataTypeConfigurationConnector2
    {
        private readonly Func<IDataType, ICollection<ArtifactDependency>, string> _toArtifact;
        private readonly Func<IDataType, string, object> _fromArtifact;

        /// <summary>
        /// Empty, so no editor alias selects this connector by name.
        /// </summary>
        public IEnumerable<string> PropertyEditorAliases { get; } = Enumerable.Empty<string>();

        public CustomDataTypeConfigurationConnector(
            Func<IDataType, ICollection<ArtifactDependency>, string> toArtifact,
            Func<IDataType, string, object> fromArtifact)
        {
            // Delegates are stored as given; a null one fails only when its conversion is called.
            _toArtifact = toArtifact;
            _fromArtifact = fromArtifact;
        }

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public virtual string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies)
        {
            return ToArtifact(dataType, dependencies, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        public string ToArtifact(IDataType datatype, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // The context cache is not passed on, because the delegate signature has no slot for
            // it.
            return _toArtifact(datatype, dependencies);
        }

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public virtual object FromArtifact(IDataType dataType, string configuration)
        {
            return FromArtifact(dataType, configuration, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        public object FromArtifact(IDataType datatype, string configuration, IContextCache contextCache)
        {
            return _fromArtifact(datatype, configuration);
        }
    }
}
