/*
 * Writes any exception as a JSON object holding its type name, message and stack trace. It adds
 * any extra fields the exception supplies through IExceptionHasCustomProperties, plus its inner
 * exception nested the same way. The converter is write-only: reading an exception back throws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Serialization
{
    public class ExceptionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Exception).IsAssignableFrom(objectType);
        }

        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (!(value is Exception e)) throw new ArgumentException();
            WriteExceptionJson(writer, e, serializer);
        }

        private void WriteExceptionJson(JsonWriter writer, Exception exception, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("ExceptionType");
            // FullName includes the namespace but not the assembly.
            serializer.Serialize(writer, exception.GetType().FullName);
            writer.WritePropertyName("Message");
            serializer.Serialize(writer, exception.Message);
            writer.WritePropertyName("StackTrace");
            // StackTrace is null for an exception that was never thrown, and is then written as
            // JSON null.
            serializer.Serialize(writer, exception.StackTrace);

            // Custom fields go between StackTrace and InnerException, with each key written as
            // given.
            if (exception is IExceptionHasCustomProperties ce)
            {
                var props = new Dictionary<string, object>();
                ce.AddCustomProperties(props);
                foreach (var p in props)
                {
                    writer.WritePropertyName(p.Key);
                    serializer.Serialize(writer, p.Value);
                }
            }
            writer.WritePropertyName("InnerException");
            // Recurses down the chain, so an exception with one inner gives {...,
            // "InnerException": {..., "InnerException": null}}; the last link always ends in null.
            if (exception.InnerException != null)
            {
                WriteExceptionJson(writer, exception.InnerException, serializer);
            }
            else
            {
                writer.WriteNull();
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
