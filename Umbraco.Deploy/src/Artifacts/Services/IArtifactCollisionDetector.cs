/*
 * Contract for checking a set of artifacts and returning their collisions as a CollisionReport.
 */
namespace Umbraco.Deploy.Artifacts.Services
{
    public interface IArtifactCollisionDetector
    {
        CollisionReport DetectCollisions(System.Collections.Generic.IEnumerable<Umbraco.Core.Deploy.IArtifact> artifacts);
    }
}
