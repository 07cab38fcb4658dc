// Stand-in for the host CMS: a plain artifact signature.
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// An artifact signature, as stored: udi, checksum and dependencies.
    /// </summary>
    public sealed class ArtifactSignature : IArtifactSignature
    {
        public ArtifactSignature(Udi udi, string checksum, IEnumerable<ArtifactDependency> dependencies = null)
        {
            Udi = udi;
            Checksum = checksum;
            Dependencies = (dependencies ?? Enumerable.Empty<ArtifactDependency>()).OrderBy(x => x.Udi).ToArray();
        }

        public Udi Udi { get; }

        public string Checksum { get; }

        public IEnumerable<ArtifactDependency> Dependencies { get; }
    }
}
