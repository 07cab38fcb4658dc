/*
 * Describes a relation type for deployment, keyed by its Udi Guid, with its direction flag and the
 * object types on each side of the relation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    public class RelationTypeArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Dependencies are optional; null is passed straight on to the base constructor.
        /// </summary>
        public RelationTypeArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        // Udi is the relation type Guid

        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        public bool IsBidirectional { get; set; }

        public Guid ParentObjectType { get; set; }

        public Guid ChildObjectType { get; set; }
    }
}
