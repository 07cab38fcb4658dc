/*
 * Writes double values rounded through decimal to a set number of places, by default 2 with
 * midpoints rounded away from zero. Reading is not supported.
 */
using System;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Serialization
{
    public class RoundingDecimalJsonConverter : JsonConverter
    {

        (int precision, MidpointRounding rounding) _roundingOptions;

        public RoundingDecimalJsonConverter() : this(2)
        {
        }

        public RoundingDecimalJsonConverter(int precision) : this(precision, MidpointRounding.AwayFromZero)
        {
        }

        public RoundingDecimalJsonConverter(int precision, MidpointRounding rounding)
        {
            this._roundingOptions = (precision, rounding);
        }

        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // For example, 2.345 becomes 2.345m and rounds to 2.35 with the defaults. NaN,
            // infinity, or values outside the decimal range make Convert.ToDecimal throw.
            writer.WriteValue(Math.Round(Convert.ToDecimal(value), this._roundingOptions.precision, this._roundingOptions.rounding));
        }
    }
}
