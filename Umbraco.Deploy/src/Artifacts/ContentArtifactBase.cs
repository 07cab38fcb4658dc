/*
 * Holds the state shared by deployed content items, keyed by the Udi's Guid; creation details and
 * the trashed flag carry ChecksumIgnore, so changing them does not alter the artifact checksum.
 */
using System;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;
using Newtonsoft.Json;
using Umbraco.Core.Models;
using Umbraco.Deploy.Serialization;

namespace Umbraco.Deploy.Artifacts
{
    public abstract class ContentArtifactBase : DeployArtifactBase<GuidUdi>
    {
        protected ContentArtifactBase(GuidUdi udi)
            : base(udi)
        { }

        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public GuidUdi Parent { get; set; }

        public int SortOrder { get; set; }

        public GuidUdi ContentType { get; set; }

        [ChecksumIgnore]
        public DateTime CreateDate { get; set; } //details

        [ChecksumIgnore]
        public string Creator { get; set; } // details

        /// <summary>
        /// Also JsonIgnore, so it is left out of serialized artifacts.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public bool Trashed { get; set; }
    }
}
