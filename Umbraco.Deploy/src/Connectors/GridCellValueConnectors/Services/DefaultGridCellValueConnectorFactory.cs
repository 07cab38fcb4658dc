using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
    /// <summary>
    /// Provides an implementation of <see cref="IGridCellValueConnectorFactory"/> that returns
    /// instances of connectors found in a collection, using standard logic to figure out
    /// which connector to return.
    /// </summary>
    public class DefaultGridCellValueConnectorFactory : IGridCellValueConnectorFactory
    {
        private readonly IGridHelper _gridHelper;
        private readonly IList<IGridCellValueConnector> _connectors;
        /// <summary>
        /// Cache from editor view to connector; the empty-string key holds the default connector,
        /// which may be null.
        /// </summary>
        private readonly Dictionary<string, IGridCellValueConnector> _index = new Dictionary<string, IGridCellValueConnector>();

        public DefaultGridCellValueConnectorFactory(GridCellValueConnectorCollection connectors, IGridHelper gridHelper)
        {
            // The collection is copied once so that each lookup filters the same fixed list.
            _connectors = connectors.ToList();
            _gridHelper = gridHelper;
        }

        /// <summary>
        /// Gets the IGridCellValueConnector for an Umbraco Grid cell editor.
        /// </summary>
        /// <param name="alias">The editor alias.</param>
        /// <returns>The IGridCellValueConnector for the Grid cell editor.</returns>
        public IGridCellValueConnector GetGridCellConnector(string alias)
        {
            // get the view (for matching)
            var view = _gridHelper.GetViewForEditor(alias);

            // not found? no connector
            if (view == null)
                return null;

            // found? reuse existing
            if (_index.ContainsKey(view))
                return _index[view];

            // else resolve
            var valueConnectors = _connectors.Where(x => x.IsConnector(view)).ToList();
            // More than one connector for a view is an error rather than a silent pick of the
            // first.
            if (valueConnectors.Count > 1)
                throw new AmbigiousMatchException("Multiple IGridCellValueConnector were found for view \"" + view + "\" : " + string.Join(", ", valueConnectors) + ".");
            var valueConnector = valueConnectors.FirstOrDefault();
            if (valueConnector != null)
                return _index[view] = valueConnector;

            // no connector for view, fallback to default
            if (!_index.ContainsKey(string.Empty))
            {
                // A connector that accepts an empty view acts as the fallback for views with no
                // connector of their own.
                var defaultValueConnectors = _connectors.Where(x => x.IsConnector(string.Empty)).ToList();
                if (defaultValueConnectors.Count > 1)
                    throw new AmbigiousMatchException("Multiple default IGridCellValueConnector were found: " + string.Join(", ", defaultValueConnectors));
                // A missing default is cached as null, so the search is not repeated.
                _index[string.Empty] = defaultValueConnectors.FirstOrDefault();
            }

            valueConnector = _index[string.Empty];
            if (valueConnector != null)
                return valueConnector;

            // This is reached when neither a specific nor a default connector exists, and it
            // throws rather than returning null.
            throw new NotSupportedException("No grid connector was found for view \"" + view + "\" and no default connector was found.");
        }
    }
}
