/*
 * Describes a data type for deployment: its editor alias, storage type, raw configuration text and
 * parent Udi, with the entity key taken from the Udi.
 */
using System;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Serialization;

namespace Umbraco.Deploy.Artifacts
{
    public class DataTypeArtifact : DeployArtifactBase<GuidUdi>
    {
        public DataTypeArtifact(GuidUdi udi)
            : base(udi)
        { }

        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public string EditorAlias { get; set; }
        public ValueStorageType DatabaseType { get; set; }

        /// <summary>
        /// Configuration is written and read through RawStringJsonConverter instead of as a plain
        /// JSON string value.
        /// </summary>
        [JsonConverter(typeof(RawStringJsonConverter))]
        public string Configuration { get; set; }

        public GuidUdi Parent { get; set; }
    }
}
