/*
 * Reads JSON into the concrete IArtifact class named by its __type field. Data whose __version is
 * older than DeployConstants.MinDeserializeVersion is refused first. Writing is left to the
 * default contract, where DeployContractResolver adds the __type and __version fields that this
 * reader needs.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Semver;
using SemVersionExtensions = Umbraco.Deploy.Extensions.SemVersionExtensions;

namespace Umbraco.Deploy.Serialization
{
    public class ArtifactJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // The match must be exact, so concrete artifact types are not claimed here and the
            // final ToObject call does not loop back into this converter.
            return objectType == typeof(Umbraco.Core.Deploy.IArtifact);
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // newtonsoft is calling this with objectType == IArtifact (typeof("Value") or typeof("ExportArtifact"))
            // un-necessarily whereas what we want is for it to resolve the actual type, and let it know that
            // it is fine with the type (see DeployContractResolver).

            var jo = JToken.ReadFrom(reader);
            if (jo.Type == JTokenType.Null) return null;

            SemVersion v;
            try
            {
                v = SemVersion.Parse(jo["__version"].Value<string>());
            }
            catch
            {
                // A missing or unparsable __version counts as 0.0.0 and then goes through the same
                // minimum check.
                v = new SemVersion(0,0,0);
            }
            if (SemVersionExtensions.ToLower(v).ComparePrecedenceTo(DeployConstants.MinDeserializeVersion) < 0)
                throw new InvalidOperationException($"Deploy {DeployConstants.Version} cannot deserialize artifacts serialized by {v}.");

            var t = jo["__type"].Value<string>();
            var i = t.IndexOf(',');

            // __type has the form assembly name, comma, full type name, as DeployContractResolver
            // writes it. For example "Asm,Ns.Type" splits at index 3 into "Asm" and "Ns.Type",
            // while "Asm," or a value with no comma is rejected.
            if (i < 0 || i + 1 >= t.Length)
                throw new InvalidOperationException("Invalid __type value.");

            var assemblyName = t.Substring(0, i);
            var typeName = t.Substring(i + 1);
            var assembly = Assembly.Load(assemblyName);

            if (assembly == null)
                throw new InvalidOperationException("Invalid __type value.");

            var type = assembly.GetType(typeName);
            if (type == null)
                throw new InvalidOperationException("Invalid __type value.");

            if (typeof(Umbraco.Core.Deploy.IArtifact).IsAssignableFrom(type) == false || type.IsAbstract)
                throw new InvalidOperationException("Invalid __type value.");

            return jo.ToObject(type, serializer);
        }
    }
}
