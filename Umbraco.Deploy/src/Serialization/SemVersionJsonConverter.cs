/*
 * Writes a SemVersion as its string form and reads it back with SemVersion.Parse, mapping JSON
 * null to null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Semver;

namespace Umbraco.Deploy.Serialization
{
    public class SemVersionJsonConverter : JsonConverter
    {
        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            return typeof(SemVersion).IsAssignableFrom(objectType);
        }

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var s = JToken.ReadFrom(reader).ToObject<string>();
            if (s == null) return null;
            // A string that is not a valid semantic version makes Parse throw, which fails the
            // whole read.
            return SemVersion.Parse(s);
        }
    }
}
