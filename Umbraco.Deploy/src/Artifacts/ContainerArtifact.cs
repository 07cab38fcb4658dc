using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Represents a container artifact.
    /// </summary>
    /// <remarks>A container can exist in contexts where its contained entities do not.</remarks>
    public class ContainerArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContainerArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        /// <param name="dependencies">The artifact dependencies.</param>
        public ContainerArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// Gets the entity key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets or sets the object type of the contained entities.
        /// </summary>
        public Guid ContainedObjectType { get; set; }

        /// <summary>
        /// Gets or sets the parent Udi.
        /// </summary>
        public GuidUdi Parent { get; set; }
    }
}
