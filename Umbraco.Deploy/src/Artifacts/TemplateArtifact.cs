using System;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Represents a template artifact.
    /// </summary>
    public class TemplateArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public TemplateArtifact(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets the entity key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets the file Udi.
        /// </summary>
        public StringUdi File { get; set; }

        /// <summary>
        /// Gets the master Udi.
        /// </summary>
        public GuidUdi Master { get; set; }
    }
}
