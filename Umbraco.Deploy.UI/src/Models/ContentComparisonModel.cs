using Newtonsoft.Json;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Pairs a local and a remote content summary, serialized under "local" and "remote".
    /// </summary>
    public class ContentComparisonModel
    {
        [JsonProperty("local")]
        public ContentSummaryModel Local { get; set; }

        [JsonProperty("remote")]
        public ContentSummaryModel Remote { get; set; }
    }
}
