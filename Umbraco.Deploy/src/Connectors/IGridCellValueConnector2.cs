using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Represents a Umbraco.Deploy v2 grid cell value connector.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IGridCellValueConnector2 : Umbraco.Core.Deploy.IGridCellValueConnector
    {
        /// <summary>
        /// Converts a grid cell value to an artifact value.
        /// </summary>
        /// <param name="gridControl">The grid cell value to convert.</param>
        /// <param name="dependencies">A dependencies collector.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The local artifact value.</returns>
        /// <exception cref="ArgumentNullException">Some values are null.</exception>
        string GetValue(GridControl gridControl, ICollection<ArtifactDependency> dependencies, IContextCache contextCache);

        /// <summary>
        /// Converts an artifact value of a grid cell to a local value.
        /// </summary>
        /// <param name="gridControl">The grid cell value to convert.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <exception cref="ArgumentNullException">Some values are null.</exception>
        void SetValue(GridControl gridControl, IContextCache contextCache);
    }
}
