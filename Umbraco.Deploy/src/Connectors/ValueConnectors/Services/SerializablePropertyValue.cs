/*
 * Holds one property value for a culture and segment, with separate edit and published values. The
 * two Has flags are derived from null checks and are left out of JSON.
 */
using Newtonsoft.Json;

namespace Umbraco.Deploy.Connectors.ValueConnectors.Services
{
    public class SerializablePropertyValue
    {
        public string Type { get; set; }
        public string Culture { get; set; }
        public string Segment { get; set; }
        public object EditValue { get; set; }
        public object PublishedValue { get; set; }

        [JsonIgnore]
        public bool HasPublishValue => PublishedValue != null;

        [JsonIgnore]
        public bool HasEditValue => EditValue != null;
    }
}
