/*
 * Carries a content summary for Json.NET, with camelCase names fixed by the JsonProperty
 * attributes; those names form the JSON output, so renaming a property in C# does not change it,
 * but editing an attribute does.
 */
using Newtonsoft.Json;
using Umbraco.Web.Models.ContentEditing;

namespace Umbraco.Deploy.Mvc
{
    public class ContentSummaryModel
    {
        [JsonProperty("variantDisplay")]
        public ContentVariantDisplay VariantDisplay { get; set; }

        [JsonProperty("parentName")]
        public string ParentName { get; set; }

        [JsonProperty("numberOfChildren")]
        public long NumberOfChildren { get; set; }

        [JsonProperty("lastEditedByName")]
        public string LastEditedByName { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
