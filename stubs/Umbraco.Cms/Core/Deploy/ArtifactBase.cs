// Stand-in for the host CMS: the base class of the deploy artifacts.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// The base class of artifacts. The checksum is given by <see cref="GetChecksum"/> on each read.
    /// </summary>
    public abstract class ArtifactBase<TUdi> : IArtifact
        where TUdi : Udi
    {
        private IEnumerable<ArtifactDependency> _dependencies;

        protected ArtifactBase(TUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
        {
            Udi = udi ?? throw new ArgumentNullException(nameof(udi));
            _dependencies = dependencies ?? Enumerable.Empty<ArtifactDependency>();
        }

        Udi IArtifactSignature.Udi => Udi;

        public TUdi Udi { get; }

        public IEnumerable<ArtifactDependency> Dependencies
        {
            get => _dependencies;
            set => _dependencies = (value ?? Enumerable.Empty<ArtifactDependency>()).OrderBy(x => x.Udi).ToArray();
        }

        /// <summary>
        /// Gets the checksum.
        /// </summary>
        [JsonIgnore]
        public string Checksum => GetChecksum();

        /// <summary>
        /// Computes the checksum of the artifact.
        /// </summary>
        protected abstract string GetChecksum();

        public string Name { get; set; }

        public string Alias { get; set; }
    }
}
