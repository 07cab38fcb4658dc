/*
 * Moves data type configuration connectors onto overloads that take an IContextCache. The old
 * two-argument overloads are sealed and forward with PassThroughCache.Instance, so subclasses
 * override only the new overloads. The defaults of the new overloads fall back to the inherited
 * serialization.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides an overridable base class for data type configuration connectors.
    /// </summary>
    public abstract class DataTypeConfigurationConnectorBase2 : DataTypeConfigurationConnectorBase, IDataTypeConfigurationConnector2
    {
        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies)
        {
            // Sealing this forward means old callers always reach a subclass's override of the new
            // overload.
            return ToArtifact(dataType, dependencies, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        public virtual string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // The base call binds to DataTypeConfigurationConnectorBase directly, not to the
            // sealed forward above, which would loop back here forever.
            return base.ToArtifact(dataType, dependencies);
        }

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override object FromArtifact(IDataType dataType, string configuration)
        {
            // Same forwarding as for ToArtifact, for the import direction.
            return FromArtifact(dataType, configuration, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        public virtual object FromArtifact(IDataType dataType, string configuration, IContextCache contextCache)
        {
            return base.FromArtifact(dataType, configuration);
        }
    }
}
