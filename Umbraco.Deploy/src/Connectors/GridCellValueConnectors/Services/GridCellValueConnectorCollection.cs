/*
 * Holds the grid cell value connectors produced by the builder, for the default factory to copy
 * and search.
 */
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
    public class GridCellValueConnectorCollection : BuilderCollectionBase<IGridCellValueConnector>
    {
        public GridCellValueConnectorCollection(IEnumerable<IGridCellValueConnector> items)
            : base(items)
        { }

    }
}
