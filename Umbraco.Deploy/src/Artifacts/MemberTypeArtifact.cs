/*
 * Member type artifact; uses the shared content type representation unchanged.
 */
using Umbraco.Core;

namespace Umbraco.Deploy.Artifacts
{
    public class MemberTypeArtifact : ContentTypeArtifactBase
    {
        public MemberTypeArtifact(GuidUdi udi)
            : base(udi)
        { }
    }
}
