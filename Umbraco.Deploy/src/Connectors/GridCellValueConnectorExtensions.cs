using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Adds backwards compatibility extensions to GridCellValueConnectors
    /// </summary>
    public static class GridCellValueConnectorExtensions
    {
        /// <summary>
        /// Gets a string representation of the value, for the artifact.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="gridControl"></param>
        /// <param name="dependencies">Artifact dependencies.</param>
        /// <param name="contextCache"></param>
        /// <returns>A string representation of the value.</returns>
        /// <remarks>
        /// <para>The string may contain Udis and need to be mapped.</para>
        /// <para>Calls GetValue with a context cache when the connector is IGridCellValueConnector2.</para>
        /// </remarks>
        public static string GetValue(this IGridCellValueConnector connector, GridControl gridControl, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // Connectors without IGridCellValueConnector2 get the two-argument GetValue, and the
            // context cache is not passed on.
            if (!(connector is IGridCellValueConnector2 conn2))
                return connector.GetValue(gridControl, dependencies);

            // The newer interface receives the same dependency collection plus the cache, so
            // dependencies are still recorded.
            return conn2.GetValue(gridControl, dependencies, contextCache);
        }

        /// <summary>
        /// Sets a value into a grid cell control, from the deployed value
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="gridControl"></param>
        /// <param name="contextCache"></param>
        /// <remarks>
        /// <para>The value that has been deployed and stored in the artifact may contain Udis, and
        /// therefore needs to be updated before being used.</para>
        /// <para>Calls SetValue with a context cache when the connector is IGridCellValueConnector2.</para>
        /// </remarks>
        public static void SetValue(this IGridCellValueConnector connector, GridControl gridControl, IContextCache contextCache)
        {
            // This is the positive form of the same check. SetValue returns nothing, so the branch
            // only decides which overload mutates the control.
            if (connector is IGridCellValueConnector2 conn2)
                conn2.SetValue(gridControl, contextCache);
            else
                connector.SetValue(gridControl);
        }
    }
}
