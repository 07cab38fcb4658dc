/*
 * Serializes and deserializes Deploy artifacts as JSON through three static settings objects, each
 * pairing ArtifactJsonConverter with DeployContractResolver. When writing, the resolver adds
 * __type and __version to each artifact. When reading, every value typed IArtifact goes through
 * ArtifactJsonConverter, which reads __type back to build the concrete class. The plain and
 * checksum settings differ only in the resolver's checksum flag. The known-type settings differ
 * only in using KnownTypeUdiJsonConverter for UDIs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Umbraco.Core.Deploy;
using Umbraco.Core.Serialization;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Serialization
{
    public static class ArtifactJsonConvert
    {
        // the dude formatter that converts known Deploy model types
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters =  new JsonConverter[]
            {
                new ArtifactJsonConverter(), // ArtifactJsonConverter requires IContractResolver = DeployContractResolver
                new UdiJsonConverter(),
                new SemVersionJsonConverter(),
                new ExceptionJsonConverter()
            },
            ContractResolver = new DeployContractResolver()
        };

        // the dude formatter that can convert physical type
        private static readonly JsonSerializerSettings SettingsForKnownTypeObjects = new JsonSerializerSettings
        {
            Converters = new JsonConverter[]
            {
                new ArtifactJsonConverter(), // ArtifactJsonConverter requires IContractResolver = DeployContractResolver
                new KnownTypeUdiJsonConverter(),
                new SemVersionJsonConverter(),
                new ExceptionJsonConverter()
            },
            ContractResolver = new DeployContractResolver()
        };

        // the json serializer settings for checksumming
        private static readonly JsonSerializerSettings SettingsForChecksum = new JsonSerializerSettings
        {
            Converters = new JsonConverter[]
            {
                new ArtifactJsonConverter(), // ArtifactJsonConverter requires IContractResolver = DeployContractResolver
                new UdiJsonConverter(),
                new SemVersionJsonConverter(),
                new ExceptionJsonConverter()
            },
            ContractResolver = new DeployContractResolver(true)
        };

        /// <summary>
        /// Pretty output changes only whitespace; the settings, and so the __type and __version
        /// fields, stay the same.
        /// </summary>
        public static string SerializeObject(IArtifact art, bool pretty = false)
        {
            return JsonConvert.SerializeObject(art,
                pretty ? Formatting.Indented : Formatting.None,
                Settings);
        }

        /// <summary>
        /// The output is never indented. The checksum resolver drops __version and every member
        /// marked ChecksumIgnore, so the text depends on the artifact's content and not on the
        /// Deploy version that wrote it.
        /// </summary>
        public static string SerializeObjectForChecksum(IArtifact art)
        {
            return JsonConvert.SerializeObject(art,
                SettingsForChecksum);
        }

        public static string SerializeObjects(IArtifact[] art, bool pretty = false)
        {
            return JsonConvert.SerializeObject(art,
                pretty ? Formatting.Indented : Formatting.None,
                Settings);
        }

        public static IArtifact DeserializeObject(string json)
        {
            return JsonConvert.DeserializeObject<IArtifact>(json, Settings);
        }

        public static IArtifact[] DeserializeObjects(string json)
        {
            // Each array element is typed IArtifact, so each one goes through
            // ArtifactJsonConverter separately; a JSON null element comes back as null.
            return JsonConvert.DeserializeObject<IArtifact[]>(json, Settings);
        }

        public static IArtifact DeserializeKnownTypeObject(string json)
        {
            return JsonConvert.DeserializeObject<IArtifact>(json, SettingsForKnownTypeObjects);
        }
    }
}
