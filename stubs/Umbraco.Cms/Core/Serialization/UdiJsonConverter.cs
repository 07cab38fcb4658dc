// Stand-in for the host CMS: JSON converters of udis.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Umbraco.Core.Serialization
{
    /// <summary>
    /// Writes udis as their string form, and reads them back with <see cref="Udi.Parse"/>.
    /// </summary>
    public class UdiJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(Udi).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => writer.WriteValue(value.ToString());

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.ReadFrom(reader);
            if (token.Type == JTokenType.Null) return null;
            var udi = Udi.Parse(token.ToObject<string>());
            if (!objectType.IsInstanceOfType(udi))
                throw new JsonSerializationException($"Udi \"{udi}\" is not a {objectType.Name}.");
            return udi;
        }
    }

    /// <summary>
    /// Like <see cref="UdiJsonConverter"/>, but reads a udi as the kind that the target property declares
    /// (<see cref="GuidUdi"/> or <see cref="StringUdi"/>), so that entity types the host does not know are read too.
    /// </summary>
    public class KnownTypeUdiJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(Udi).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => writer.WriteValue(value.ToString());

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.ReadFrom(reader);
            if (token.Type == JTokenType.Null) return null;
            var s = token.ToObject<string>();
            if (objectType == typeof(GuidUdi)) return GuidUdi.Parse(s);
            if (objectType == typeof(StringUdi)) return StringUdi.Parse(s);
            return Udi.Parse(s);
        }
    }
}
