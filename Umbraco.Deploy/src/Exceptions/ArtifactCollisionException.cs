using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts.Services;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when an artifact collides with a different entity on a unique identifier (alias, name, key),
    /// or when artifacts collide with each other.
    /// </summary>
    public class ArtifactCollisionException : DeployException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArtifactCollisionException"/> class for an
        /// artifact that collides with an existing entity.
        /// </summary>
        /// <param name="artifact">The incoming artifact.</param>
        /// <param name="identifier">The identifier on which they collide.</param>
        /// <param name="existing">A description of the existing entity.</param>
        public ArtifactCollisionException(IArtifact artifact, string identifier, string existing)
            : base($"Artifact {artifact?.Udi} collides with existing {existing} on \"{identifier}\".")
        {
            Udi = artifact?.Udi?.ToString();
            Identifier = identifier;
            Existing = existing;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArtifactCollisionException"/> class for a
        /// collision report.
        /// </summary>
        public ArtifactCollisionException(CollisionReport report)
            : base(report.ToString())
        {
            Report = report;
        }

        /// <summary>
        /// Gets the udi of the colliding artifact, if the exception is about one artifact.
        /// </summary>
        public string Udi { get; }

        /// <summary>
        /// Gets the identifier on which the artifact collides.
        /// </summary>
        public string Identifier { get; }

        /// <summary>
        /// Gets the description of the existing entity.
        /// </summary>
        public string Existing { get; }

        /// <summary>
        /// Gets the collision report, if the exception is about a set of artifacts.
        /// </summary>
        public CollisionReport Report { get; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            if (Report != null)
            {
                error["Collisions"] = Report.Collisions;
                return;
            }

            error["Udi"] = Udi;
            error["Identifier"] = Identifier;
            error["Existing"] = Existing;
        }
    }
}
