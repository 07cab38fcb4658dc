using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts.ContentType
{
    /// <summary>
    /// Represents a relation type artifact.
    /// </summary>
    public class RelationTypeArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RelationTypeArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        /// <param name="dependencies">The artifact dependencies.</param>
        public RelationTypeArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// Gets the entity key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public bool IsBidirectional { get; set; }

        /// <summary>
        /// Nullable Guids, so an unset object type stays distinct from Guid.Empty.
        /// </summary>
        public Guid? ParentObjectType { get; set; }

        public Guid? ChildObjectType { get; set; }
    }
}
