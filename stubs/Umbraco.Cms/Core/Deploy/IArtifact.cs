// Stand-in for the host CMS: the deploy artifacts and their signatures.
using System.Collections.Generic;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// The signature of an artifact: its udi, its checksum and its dependencies.
    /// </summary>
    public interface IArtifactSignature
    {
        /// <summary>
        /// Gets the udi of the entity the artifact represents.
        /// </summary>
        Udi Udi { get; }

        /// <summary>
        /// Gets the checksum of the artifact.
        /// </summary>
        string Checksum { get; }

        /// <summary>
        /// Gets the dependencies of the artifact.
        /// </summary>
        IEnumerable<ArtifactDependency> Dependencies { get; }
    }

    /// <summary>
    /// The serializable representation of an entity, that can move between environments.
    /// </summary>
    public interface IArtifact : IArtifactSignature
    {
        string Name { get; }

        string Alias { get; }
    }
}
