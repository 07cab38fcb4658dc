// Stand-in for the host CMS: configuration objects of the rich text, grid and content picker editors.
// Keys that a class does not name are kept as they are, so that a configuration round-trips whole.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Serialization;

namespace Umbraco.Web.PropertyEditors
{
    /// <summary>
    /// The configuration of the rich text editor.
    /// </summary>
    public class RichTextConfiguration
    {
        /// <summary>
        /// Gets or sets the editor settings (a <see cref="TinyMceConfiguration"/> in json form).
        /// </summary>
        [JsonProperty("editor")]
        public JObject Editor { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The settings of the rich text editor itself.
    /// </summary>
    public class TinyMceConfiguration
    {
        /// <summary>
        /// Gets or sets the names of the stylesheets the editor uses.
        /// </summary>
        [JsonProperty("stylesheets")]
        public string[] Stylesheets { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The configuration of the grid editor.
    /// </summary>
    public class GridConfiguration
    {
        /// <summary>
        /// Gets or sets the settings of the rich text editor in grid cells.
        /// </summary>
        [JsonProperty("rte")]
        public JObject Rte { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The configuration of the content picker.
    /// </summary>
    public class ContentPickerConfiguration
    {
        /// <summary>
        /// Gets or sets the node the picker starts from, or null.
        /// </summary>
        [JsonProperty("startNodeId", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(UdiJsonConverter))]
        public Udi StartNodeId { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }
}
