using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.ServiceConnectors;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Detects collisions in sets of artifacts.
    /// </summary>
    /// <remarks>
    /// <para>Collisions are artifacts that have different Udis but point to the same Umbraco object.</para>
    /// <para>Some entity types implement IUniqueIdentifyingServiceConnector, i.e. unlike the default
    /// IdentifyingServiceConnector that only deals with one kind of Udi per type, some service connectors
    /// can produce different kinds of Udis for the same object. E.g. for content types, this allows to
    /// either use the guid or the alias. This raises the problem that the same content type, depending on
    /// how its Udi is resolved, can be represented by two different artifacts with different Udis and yet
    /// refer to the same object - and then they cannot both be processed. Not a good situation. Collision
    /// detection identifies such cases, and would produce, in the example above, an exception. A file
    /// collision is less of an issue because it will simply cause a physical file to be overwritten.</para>
    /// </remarks>
    internal class ArtifactCollisionDetector
    {
        private readonly ArtifactFileSystem _afs;
        private readonly IServiceConnectorFactory _connectorFactory;

        public ArtifactCollisionDetector(ArtifactFileSystem afs, IServiceConnectorFactory connectorFactory)
        {
            _afs = afs;
            _connectorFactory = connectorFactory;
        }

        /// <summary>
        /// Artifacts are grouped by entity type; only types whose connector provides unique
        /// identifiers are checked.
        /// </summary>
        public CollisionReport DetectCollisions(IEnumerable<IArtifact> artifacts)
        {
            var report = new CollisionReport();
            foreach (var entityArtifacts in artifacts.GroupBy(x => x.Udi.EntityType))
            {
                // find the connector and check whether it happens to support
                // alternate unique identifiers (other than udis)
                var entityType = entityArtifacts.Key;
                var connector = _connectorFactory.GetConnector(entityType) as IUniqueIdentifyingServiceConnector;
                if (connector == null) continue;

                // scan each artifact and collect unique identifiers, report collisions
                var uids = new Dictionary<string, IArtifact>();
                foreach (var artifact in entityArtifacts)
                {
                    // with this connector, there may be the same artifact (same udi) or
                    // several artifacts (different udi) resolving to the same unique
                    // identifier - the latter is a collision
                    var uid = connector.GetUniqueIdentifier(artifact);
                    // Artifacts with no unique identifier can never collide.
                    if (uid.IsNullOrWhiteSpace()) continue;

                    // store the artifact for each uid, collect
                    if (uids.TryGetValue(uid, out var tracked))
                    {
                        // A null entry means the first artifact was already reported. Example:
                        // three artifacts on one uid report the first once, then the second and
                        // the third.
                        if (tracked != null)
                        {
                            report.AddCollision(entityType, uid, "UdaFile: " + _afs.GetArtifactVirtualFilePath(tracked));
                            // Setting null marks the uid as reported while keeping the key
                            // present.
                            uids[uid] = null;
                        }

                        report.AddCollision(entityType, uid, "UdaFile: " + _afs.GetArtifactVirtualFilePath(artifact));
                        continue;
                    }

                    uids[uid] = artifact;
                }
            }

            return report;
        }
    }

    public class CollisionReport
    {
        // Definitions:
        // entityType => [ uniqueIdentifier => [ collidingThings ] ]

        private IDictionary<string, IDictionary<string, IList<string>>> _collisions;
        private string _report;

        internal CollisionReport()
        { }

        /// <summary>
        /// Stays false until AddCollision has been called, because the map is created lazily.
        /// </summary>
        public bool HasCollisions => _collisions != null && _collisions.Count > 0;

        /// <summary>
        /// Counts every colliding entry, including the first artifact, across all types and uids.
        /// </summary>
        public int TotalCollisions
            => _collisions?.SelectMany(x => x.Value).SelectMany(x => x.Value).Count() ?? 0;

        public IDictionary<string, IDictionary<string, IList<string>>> Collisions => _collisions;

        /// <summary>
        /// Builds the nested maps on demand; duplicate entries are appended, not merged.
        /// </summary>
        public void AddCollision(string entityType, string uniqueIdentifier, string colliding)
        {
            if (_collisions == null) _collisions = new Dictionary<string, IDictionary<string, IList<string>>>();
            if (!_collisions.TryGetValue(entityType, out var uids))
                _collisions.Add(entityType, uids = new Dictionary<string, IList<string>>());
            if (!uids.TryGetValue(uniqueIdentifier, out var things))
                uids.Add(uniqueIdentifier, things = new List<string>());
            things.Add(colliding);
        }

        public override string ToString()
        {
            // The text is cached on first call, so collisions added after ToString do not appear
            // in later results.
            if (_report != null) return _report;

            if (_collisions == null || _collisions.Count == 0) return _report = "";

            var report = new StringBuilder();
            report.AppendLine("Some artifacts collide on unique identifiers.");
            report.AppendLine("This means that they have different Udis, yet");
            report.AppendLine("they refer to the same unique Umbraco object");
            report.AppendLine("and therefore cannot be processed.");
            report.AppendLine("---------------------------------------------");
            foreach (var entityTypeCollision in _collisions)
            {
                report.AppendLine($"Collisions for entity type \"{entityTypeCollision.Key}\": ");
                foreach (var uniqueIdCollision in entityTypeCollision.Value)
                {
                    report.AppendLine($"  Collisions for unique identifier \"{uniqueIdCollision.Key}\":");
                    foreach (var collision in uniqueIdCollision.Value)
                        report.AppendLine($"    {collision}");
                }
            }

            return _report = report.ToString();
        }
    }
}
