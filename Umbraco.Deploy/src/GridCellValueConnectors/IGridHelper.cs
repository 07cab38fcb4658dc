using Umbraco.Core;

namespace Umbraco.Deploy.GridCellValueConnectors
{
    /// <summary>
    /// Maps a grid editor alias to a candidate view.
    /// </summary>
    public interface IGridHelper
    {
        /// <summary>
        /// Gets a candidate view for a grid editor.
        /// </summary>
        string GetViewForEditor(string alias);
    }
}
