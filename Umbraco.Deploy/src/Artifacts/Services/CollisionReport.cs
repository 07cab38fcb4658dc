/*
 * Collects unique-identifier collisions grouped by entity type and then by identifier, and renders
 * them as a readable text report. AddCollision builds the nested dictionaries on demand, while
 * ToString builds the text once and caches it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Umbraco.Deploy.Artifacts.Services
{
    public class CollisionReport
    {
        /// <summary>
        /// Keyed by entity type, then by unique identifier, holding the colliding descriptions;
        /// null until the first AddCollision call.
        /// </summary>
        private IDictionary<string, IDictionary<string, IList<string>>> _collisions;
        private string _report;

        internal CollisionReport()
        { }

        public bool HasCollisions => _collisions != null && _collisions.Count > 0;

        /// <summary>
        /// Counts every stored description across all identifiers, for example one identifier with
        /// three entries plus another with two gives 5; 0 when nothing was added.
        /// </summary>
        public int TotalCollisions => _collisions?.SelectMany(x => x.Value.SelectMany(y => y.Value)).Count() ?? 0;

        /// <summary>
        /// Returns the internal dictionary itself, which is null before any collision is added.
        /// </summary>
        public IDictionary<string, IDictionary<string, IList<string>>> Collisions => _collisions;

        /// <summary>
        /// Duplicate descriptions are not filtered out; each call appends exactly one entry.
        /// </summary>
        public void AddCollision(string entityType, string uniqueIdentifier, string colliding)
        {
            if (_collisions == null)
                _collisions = new Dictionary<string, IDictionary<string, IList<string>>>();

            if (!_collisions.TryGetValue(entityType, out var entityTypeCollisions))
                _collisions.Add(entityType, entityTypeCollisions = new Dictionary<string, IList<string>>());

            if (!entityTypeCollisions.TryGetValue(uniqueIdentifier, out var udaFiles))
                entityTypeCollisions.Add(uniqueIdentifier, udaFiles = new List<string>());

            udaFiles.Add(colliding);
        }

        public override string ToString()
        {
            // Returns the text built by the first call; collisions added after that are not
            // included.
            if (_report != null) return _report;

            // With no collisions the cached report is the empty string.
            if (_collisions == null || _collisions.Count == 0)
                return _report = "";

            var text = new StringBuilder();
            text.AppendLine("Some artifacts collide on unique identifiers.");
            text.AppendLine("This means that they have different Udis, yet");
            text.AppendLine("they refer to the same unique Umbraco object");
            text.AppendLine("and therefore cannot be processed.");
            text.AppendLine("---------------------------------------------");
            // Each entity type gets a heading line, each identifier an indented heading, and each
            // description a further indented line.
            foreach (var kvp in _collisions)
            {
                text.AppendLine($"Collisions for entity type \"{kvp.Key}\": ");
                foreach (var kvp2 in kvp.Value)
                {
                    text.AppendLine($"  Collisions for unique identifier \"{kvp2.Key}\":");
                    foreach (var udaFile in kvp2.Value)
                        text.AppendLine($"    {udaFile}");
                }
            }
            return _report = text.ToString();
        }
    }
}
