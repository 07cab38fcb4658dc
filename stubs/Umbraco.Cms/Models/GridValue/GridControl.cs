// Stand-in for the host CMS: a control (cell value) of a grid property value, in its json form.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Umbraco.Core.Models.GridValue
{
    /// <summary>
    /// A control in a grid area: its editor and its value. Other keys are kept as they are.
    /// </summary>
    public class GridControl
    {
        [JsonProperty("value")]
        public JToken Value { get; set; }

        [JsonProperty("editor")]
        public GridEditor Editor { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The editor of a grid control. Other keys are kept as they are.
    /// </summary>
    public class GridEditor
    {
        [JsonProperty("alias")]
        public string Alias { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
    }
}
