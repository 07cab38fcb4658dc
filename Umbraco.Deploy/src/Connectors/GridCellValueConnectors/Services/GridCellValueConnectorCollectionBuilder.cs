/*
 * Builds the grid cell value connector collection lazily, appending connectors registered as
 * delegates after the types the base builder creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
    internal class GridCellValueConnectorCollectionBuilder : LazyCollectionBuilderBase<GridCellValueConnectorCollectionBuilder, GridCellValueConnectorCollection, IGridCellValueConnector>
    {
        private readonly List<IGridCellValueConnector> _customConnectors = new List<IGridCellValueConnector>();

        protected override GridCellValueConnectorCollectionBuilder This => this;

        public void AddCustomConnector(Func<string, bool> isConnector, Func<GridControl, ICollection<ArtifactDependency>, string> getValue, Action<GridControl> setValue)
        {
            // Each call adds another connector; if two match the same view, the factory throws an
            // ambiguous match error when that view is looked up.
            _customConnectors.Add(new CustomGridCellValueConnector(isConnector, getValue, setValue));
        }

        protected override IEnumerable<IGridCellValueConnector> CreateItems(IFactory factory)
            => base.CreateItems(factory).Concat(_customConnectors);
    }
}
