using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.GridCellValueConnectors
{
    /// <summary>
    /// Resolves grid cell value connectors by grid editor alias.
    /// </summary>
    public interface IGridCellValueConnectorFactory
    {
        /// <summary>
        /// Tries to get a grid cell value connector by its alias.
        /// </summary>
        IGridCellValueConnector GetGridCellConnector(string alias);
    }
}
