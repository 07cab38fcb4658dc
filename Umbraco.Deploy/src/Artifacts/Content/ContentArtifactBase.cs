using System;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Artifacts.Content
{
    /// <summary>
    /// Represents the base class for content artifacts (document, media and member).
    /// </summary>
    public abstract class ContentArtifactBase : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentArtifactBase"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        protected ContentArtifactBase(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets the entity key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets or sets the parent Udi.
        /// </summary>
        public GuidUdi Parent { get; set; }

        /// <summary>
        /// Gets or sets the sort order.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// Gets or sets the content type Udi.
        /// </summary>
        public GuidUdi ContentType { get; set; }

        /// <summary>
        /// Gets or sets the create date.
        /// </summary>
        [ChecksumIgnore]
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Gets or sets the creator name.
        /// </summary>
        [ChecksumIgnore]
        public string Creator { get; set; }

        /// <summary>
        /// Neither serialized nor part of the checksum. After deserialization it stays false unless
        /// set in code, and trashing an item alone never changes its checksum.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public bool Trashed { get; set; }
    }
}
