/*
 * Treats a string property that holds JSON as raw JSON. Reading captures the token's JSON text as
 * a string. Writing emits the string unquoted, re-indented when the writer is indented.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Umbraco.Deploy.Serialization
{
    public class RawStringJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(string) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null; any other token, including an object or array, becomes its
            // JSON text.
            return reader.TokenType == JsonToken.Null ? null : JRaw.Create(reader).ToString(CultureInfo.InvariantCulture);
        }

        public int IndentLevel { get; set; } = 1;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var json = (string) value;
            if (string.IsNullOrEmpty(json) == false && writer.Formatting == Formatting.Indented)
            {
                try
                {
                    json = JToken.Parse(json).ToString(Formatting.Indented);

                    var indentation = (writer as JsonTextWriter)?.Indentation ?? 2;
                    var lines = json.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // Every line after the first is pushed right by IndentLevel times the writer's
                    // indentation. With the defaults of 1 and 2, nested lines gain two spaces so
                    // they sit under the owning property. Blank lines are dropped by the split.
                    json = string.Join(Environment.NewLine, lines.Select((x, i) => (i > 0 ? new string(' ', IndentLevel * indentation) : string.Empty) + x));
                }
                catch
                {
                    // oh well, keep the string as-is
                }
            }
            writer.WriteRawValue(json);
        }
    }
}
