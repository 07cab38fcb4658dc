using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Forms.Artifacts
{
    /// <summary>
    /// Represents a PreValue Source artifact.
    /// </summary>
    public sealed class PreValueSourceArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PreValueSourceArtifact"/> class.
        /// </summary>
        public PreValueSourceArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// Derived from the Udi and not serialized, so it always matches the artifact's identity.
        /// </summary>
        [JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Mirrors Name; no separate alias is stored.
        /// </summary>
        public string Alias => Name;

        public Guid Id { get; set; }

        public Dictionary<string, string> Settings { get; set; }

        /// <summary>
        /// Selects the kind of source; Settings are read according to this type.
        /// </summary>
        public Guid FieldPreValueSourceTypeId { get; set; }

        /// <summary>
        /// Fixed list of option values carried with the source.
        /// </summary>
        public List<string> Values { get; set; }
        
    }
}
