// Stand-in for the host CMS: the grid editors, read from the site's config and App_Plugins folders.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Umbraco.Core.IO;

namespace Umbraco.Core.Configuration.Grid
{
    /// <summary>
    /// The grid configuration.
    /// </summary>
    public interface IGridConfig
    {
        IGridEditorsConfig EditorsConfig { get; }
    }

    public interface IGridEditorsConfig
    {
        IEnumerable<IGridEditorConfig> Editors { get; }
    }

    /// <summary>
    /// A grid editor: its alias and its view.
    /// </summary>
    public interface IGridEditorConfig
    {
        string Alias { get; }

        string View { get; }
    }

    /// <summary>
    /// Reads the grid editors from ~/config/grid.editors.config.js (a JSON array) and from the
    /// <c>gridEditors</c> of the App_Plugins/*/package.manifest files, each time they are asked for.
    /// </summary>
    public class GridConfig : IGridConfig
    {
        public IGridEditorsConfig EditorsConfig { get; } = new GridEditorsConfig();

        private class GridEditorsConfig : IGridEditorsConfig
        {
            public IEnumerable<IGridEditorConfig> Editors
            {
                get
                {
                    var editors = new List<IGridEditorConfig>();

                    var configFile = IOHelper.MapPath(SystemDirectories.Config + "/grid.editors.config.js");
                    if (File.Exists(configFile))
                        Read(JToken.Parse(File.ReadAllText(configFile)) as JArray, editors);

                    var plugins = IOHelper.MapPath(SystemDirectories.AppPlugins);
                    if (Directory.Exists(plugins))
                    {
                        foreach (var manifest in Directory.GetFiles(plugins, "package.manifest", SearchOption.AllDirectories))
                            Read(JToken.Parse(File.ReadAllText(manifest))["gridEditors"] as JArray, editors);
                    }

                    return editors;
                }
            }

            private static void Read(JArray array, List<IGridEditorConfig> editors)
            {
                if (array == null) return;
                foreach (var item in array)
                {
                    var alias = item.Value<string>("alias");
                    if (string.IsNullOrWhiteSpace(alias)) continue;
                    editors.RemoveAll(x => x.Alias == alias);
                    editors.Add(new GridEditorConfig(alias, item.Value<string>("view")));
                }
            }
        }

        private class GridEditorConfig : IGridEditorConfig
        {
            public GridEditorConfig(string alias, string view)
            {
                Alias = alias;
                View = view;
            }

            public string Alias { get; }

            public string View { get; }
        }
    }
}
