/*
 * Pairs a deploy artifact with its per-item options; the JSON constructor lets deserialization set
 * both.
 */
using Newtonsoft.Json;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    public class ArtifactWithOptions
    {
        public ArtifactWithOptions(IArtifact artifact)
        {
            Artifact = artifact;
        }

        [JsonConstructor]
        public ArtifactWithOptions(IArtifact artifact, DeployItemOptions options)
            : this(artifact)
        {
            Options = options;
        }

        public IArtifact Artifact { get; }
        /// <summary>
        /// When built from an artifact alone, Options defaults to a new DeployItemOptions instead
        /// of null.
        /// </summary>
        public DeployItemOptions Options { get; } = new DeployItemOptions();
    }
}
