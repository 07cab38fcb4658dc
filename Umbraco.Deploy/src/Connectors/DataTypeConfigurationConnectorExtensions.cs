using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Adds backward compatibility extensions to DataTypeConfigurationConnectors.
    /// </summary>
    public static class DataTypeConfigurationConnectorExtensions
    {
        /// <summary>
        /// Gets a string representation of the value, for the artifact.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="dataType"></param>
        /// <param name="dependencies"></param>
        /// <param name="contextCache"></param>
        /// <returns>A string representation of the value.</returns>
        /// <remarks>
        /// <para>The string may contain Udis and need to be mapped.</para>
        /// <para>Calls ToArtifact with a context cache when the connector is IDataTypeConfigurationConnector2.</para>
        /// </remarks>
        public static string ToArtifact(this IDataTypeConfigurationConnector connector, IDataType dataType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // Connectors that only implement the older interface get the two-argument call, and
            // the context cache is dropped.
            if (!(connector is IDataTypeConfigurationConnector2 connector2))
                return connector.ToArtifact(dataType, dependencies);

            // Connectors that implement IDataTypeConfigurationConnector2 receive the context
            // cache.
            return connector2.ToArtifact(dataType, dependencies, contextCache);
        }

        /// <summary>
        /// Gets the configuration, from the artifact.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="dataType"></param>
        /// <param name="configuration">The configuration string, from the artifact.</param>
        /// <param name="contextCache"></param>
        /// <returns>The configuration.</returns>
        /// <remarks>Calls FromArtifact with a context cache when the connector is IDataTypeConfigurationConnector2.</remarks>
        public static object FromArtifact(this IDataTypeConfigurationConnector connector, IDataType dataType, string configuration, IContextCache contextCache)
        {
            // This uses the same type test as ToArtifact, so a given connector uses the same
            // overload family in both directions.
            if (!(connector is IDataTypeConfigurationConnector2 connector2))
                return connector.FromArtifact(dataType, configuration);

            return connector2.FromArtifact(dataType, configuration, contextCache);
        }
    }
}
