/*
 * Resolves a grid editor alias to its view from the grid editors configuration, after checking
 * that the plugin and config folders map to physical paths.
 */
using System.Linq;
using System.Web.Hosting;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.IO;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
    public class GridHelper : IGridHelper
    {
        /// <summary>
        /// Returns null when the configuration, editor or view is missing. The match on alias is
        /// case-sensitive, while the returned view is lowercased.
        /// </summary>
        public string GetViewForEditor(string alias)
        {
            if (string.IsNullOrEmpty(HostingEnvironment.MapPath(SystemDirectories.AppPlugins)))
                throw new System.NullReferenceException("AppPlugins folder cannot be null or empty.");

            if (string.IsNullOrEmpty(HostingEnvironment.MapPath(SystemDirectories.Config)))
                throw new System.NullReferenceException("Config folder cannot be null or empty.");

            // get all editors
            var editors = Current.Configs.Grids().EditorsConfig?.Editors;

            // find the editor
            var editor = editors?.FirstOrDefault(x => x.Alias == alias);

            // return the editor view as a string
            return editor?.View?.ToLower();
        }
    }
}
