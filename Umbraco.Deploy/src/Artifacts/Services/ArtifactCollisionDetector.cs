using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy.Artifacts.Services
{
    // discovers and reports collisions - eg two different service connectors/artifacts showing the same logical unique
    // identifier - we need to detect this early else we cannot possibly deploy successfully (when colliding in the same
    // process, and could deploy many times, and still fail inconsistently, when colliding across two deployments).
    internal class ArtifactCollisionDetector : IArtifactCollisionDetector
    {
        private readonly IArtifactFileSystem _afs;
        private readonly IServiceConnectorFactory _connectorFactory;

        public ArtifactCollisionDetector(IArtifactFileSystem afs, IServiceConnectorFactory connectorFactory)
        {
            _afs = afs;
            _connectorFactory = connectorFactory;
        }

        /// <summary>
        /// Always returns a report, which is empty when the input is empty or nothing collides.
        /// </summary>
        public CollisionReport DetectCollisions(IEnumerable<IArtifact> artifacts)
        {
            var report = new CollisionReport();

            // we are only interested in artifacts that will be handled by a service connector
            // and cannot tell whether the entity already exists - all other artifacts will result
            // in creating a new entity - and 2 different artifacts cannot generate the same entity
            //
            // group (or sort) artifacts by entity type, so we only need to load the connector once

            foreach (var g in artifacts.GroupBy(x => x.Udi.EntityType))
            {
                var entityType = g.Key;
                // Only connectors implementing IUniqueIdentifyingServiceConnector can name a
                // unique identifier. Entity types whose connector lacks it are skipped entirely.
                var connector = _connectorFactory.GetConnector(entityType) as IUniqueIdentifyingServiceConnector;
                if (connector == null) continue;

                // A new map per entity type, so equal identifiers under different entity types
                // never count as a collision.
                var seen = new Dictionary<string, IArtifact>();
                foreach (var artifact in g)
                {
                    var uniqueId = connector.GetUniqueIdentifier(artifact);
                    // Artifacts without a unique identifier take no part in detection.
                    if (uniqueId.IsNullOrWhiteSpace()) continue;

                    // Example: A, B and C share one identifier. On B, A is reported and its entry
                    // nulled, then B is reported. On C, only C is reported, so each path appears
                    // once.
                    if (seen.TryGetValue(uniqueId, out var other))
                    {
                        if (other != null)
                        {
                            report.AddCollision(entityType, uniqueId, "UdaFile: " + _afs.GetArtifactVirtualFilePath(other));

                            // it may collide in many ways - but we only report the first one once
                            // then set it to null so next time we do not report it (thus once per unique identifier) -
                            // however, we still report new colliding artifacts
                            seen[uniqueId] = null;
                        }

                        report.AddCollision(entityType, uniqueId, "UdaFile: " + _afs.GetArtifactVirtualFilePath(artifact));
                    }
                    else
                    {
                        seen[uniqueId] = artifact;
                    }
                }
            }

            return report;
        }
    }
}
