// Stand-in for the host CMS: the state of an artifact while it is being deployed.
namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// The state of an artifact being deployed: the artifact, the connector that processes it, and the next
    /// pass it needs (a negative pass means it is done).
    /// </summary>
    public abstract class ArtifactDeployState
    {
        /// <summary>
        /// Creates a deploy state.
        /// </summary>
        public static ArtifactDeployState<TArtifact, TEntity> Create<TArtifact, TEntity>(TArtifact art, TEntity entity, IServiceConnector connector, int nextPass = 0)
            where TArtifact : IArtifact
        {
            return new ArtifactDeployState<TArtifact, TEntity>
            {
                Artifact = art,
                Entity = entity,
                Connector = connector,
                NextPass = nextPass
            };
        }

        /// <summary>
        /// Gets the artifact.
        /// </summary>
        public IArtifact Artifact => GetArtifactAsIArtifact();

        protected abstract IArtifact GetArtifactAsIArtifact();

        /// <summary>
        /// Gets or sets the connector that processes the artifact.
        /// </summary>
        public IServiceConnector Connector { get; set; }

        /// <summary>
        /// Gets or sets the next pass, or a negative value when processing is done.
        /// </summary>
        public int NextPass { get; set; }
    }

    /// <summary>
    /// The state of an artifact being deployed, with its typed artifact and local entity.
    /// </summary>
    public class ArtifactDeployState<TArtifact, TEntity> : ArtifactDeployState
        where TArtifact : IArtifact
    {
        /// <summary>
        /// Gets or sets the artifact.
        /// </summary>
        public new TArtifact Artifact { get; set; }

        /// <summary>
        /// Gets or sets the local entity.
        /// </summary>
        public TEntity Entity { get; set; }

        protected sealed override IArtifact GetArtifactAsIArtifact() => Artifact;
    }
}
