using Umbraco.Core;

namespace Umbraco.Deploy.Artifacts.ContentType
{
    /// <summary>
    /// Represents a member type artifact.
    /// </summary>
    public class MemberTypeArtifact : ContentTypeArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemberTypeArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public MemberTypeArtifact(GuidUdi udi)
            : base(udi)
        { }
    }
}
