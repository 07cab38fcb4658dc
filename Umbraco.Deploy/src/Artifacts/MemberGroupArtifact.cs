using System;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Represents a member group artifact.
    /// </summary>
    public class MemberGroupArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemberGroupArtifact"/> class.
        /// </summary>
        public MemberGroupArtifact(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets the member group key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;
    }
}
