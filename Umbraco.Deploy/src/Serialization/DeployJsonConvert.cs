/*
 * Static JSON helpers for Deploy, using the same three settings as ArtifactJsonConvert: plain,
 * KnownTypeUdiJsonConverter, and checksum. Besides artifacts, it serializes any object and reads
 * any target type with the plain settings. Artifacts nested inside other models therefore still
 * get __type and __version and are read back as their concrete classes. Output is never indented
 * here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Umbraco.Core.Deploy;
using Umbraco.Core.Serialization;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Serialization
{
    public static class DeployJsonConvert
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
        /// Any artifact inside value is written with __type and __version, because the contract
        /// resolver applies by type wherever the artifact sits.
        /// </summary>
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static string SerializeObject(IArtifact art)
        {
            return JsonConvert.SerializeObject(art, Settings);
        }

        /// <summary>
        /// Leaves out __version and members marked ChecksumIgnore, so the text for equal content
        /// stays the same across Deploy versions.
        /// </summary>
        public static string SerializeObjectForChecksum(IArtifact art)
        {
            return JsonConvert.SerializeObject(art, SettingsForChecksum);
        }

        public static string SerializeObjects(IArtifact[] art)
        {
            return JsonConvert.SerializeObject(art, Settings);
        }

        public static IArtifact DeserializeObject(string json)
        {
            return JsonConvert.DeserializeObject<IArtifact>(json, Settings);
        }

        /// <summary>
        /// A JSON null element stays null in the resulting array.
        /// </summary>
        public static IArtifact[] DeserializeObjects(string json)
        {
            return JsonConvert.DeserializeObject<IArtifact[]>(json, Settings);
        }

        /// <summary>
        /// Same as DeserializeObject, but UDIs are read with KnownTypeUdiJsonConverter instead of
        /// UdiJsonConverter.
        /// </summary>
        public static IArtifact DeserializeKnownTypeObject(string json)
        {
            return JsonConvert.DeserializeObject<IArtifact>(json, SettingsForKnownTypeObjects);
        }

        /// <summary>
        /// Fields typed IArtifact inside TObject go through ArtifactJsonConverter; fields typed as
        /// a concrete artifact class are read directly.
        /// </summary>
        public static TObject DeserializeObject<TObject>(string json)
        {
            return JsonConvert.DeserializeObject<TObject>(json, Settings);
        }
    }
}
