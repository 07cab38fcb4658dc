// Stand-in for the host CMS: the dependencies of an artifact.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// What a dependency requires of the target environment.
    /// </summary>
    public enum ArtifactDependencyMode
    {
        /// <summary>
        /// The dependency must match: same checksum on both sides.
        /// </summary>
        Match,

        /// <summary>
        /// The dependency must exist.
        /// </summary>
        Exist
    }

    /// <summary>
    /// A dependency of an artifact on another entity.
    /// </summary>
    public class ArtifactDependency
    {
        /// <param name="udi">The udi of the entity depended upon.</param>
        /// <param name="ordering">Whether the entity must be deployed before the artifact.</param>
        /// <param name="mode">What is required of the entity.</param>
        public ArtifactDependency(Udi udi, bool ordering, ArtifactDependencyMode mode)
        {
            Udi = udi ?? throw new ArgumentNullException(nameof(udi));
            Ordering = ordering;
            Mode = mode;
        }

        public Udi Udi { get; }

        public bool Ordering { get; }

        public ArtifactDependencyMode Mode { get; }
    }

    /// <summary>
    /// A collection of dependencies that holds one dependency per udi: adding a udi again keeps
    /// ordering if either requires it, and Match over Exist.
    /// </summary>
    public class ArtifactDependencyCollection : ICollection<ArtifactDependency>
    {
        private readonly Dictionary<Udi, ArtifactDependency> _dependencies = new Dictionary<Udi, ArtifactDependency>();

        public void Add(ArtifactDependency item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (_dependencies.TryGetValue(item.Udi, out var existing))
            {
                var ordering = existing.Ordering || item.Ordering;
                var mode = existing.Mode == ArtifactDependencyMode.Match || item.Mode == ArtifactDependencyMode.Match
                    ? ArtifactDependencyMode.Match
                    : ArtifactDependencyMode.Exist;
                if (ordering == existing.Ordering && mode == existing.Mode) return;
                item = new ArtifactDependency(item.Udi, ordering, mode);
            }
            _dependencies[item.Udi] = item;
        }

        public void Clear() => _dependencies.Clear();

        public bool Contains(ArtifactDependency item)
            => item != null && _dependencies.TryGetValue(item.Udi, out var existing)
               && existing.Ordering == item.Ordering && existing.Mode == item.Mode;

        public void CopyTo(ArtifactDependency[] array, int arrayIndex) => _dependencies.Values.CopyTo(array, arrayIndex);

        public bool Remove(ArtifactDependency item) => Contains(item) && _dependencies.Remove(item.Udi);

        public int Count => _dependencies.Count;

        public bool IsReadOnly => false;

        public IEnumerator<ArtifactDependency> GetEnumerator() => _dependencies.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
