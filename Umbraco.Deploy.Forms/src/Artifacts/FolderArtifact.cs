using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;

namespace Umbraco.Deploy.Forms.Artifacts
{
    /// <summary>
    /// Represents a Folder artifact.
    /// </summary>
    public sealed class FolderArtifact : DeployArtifactBase<Umbraco.Core.GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FolderArtifact" /> class.
        /// </summary>
        /// <param name="udi">Udi of the folder the artifact is representing.</param>
        /// <param name="dependencies">Dependencies for the artifact.</param>
        public FolderArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// Gets the Key of the folder.
        /// </summary>
        /// <remarks>
        /// <para>Ignored for serialization, as some like to just compare udi's to determine equality.</para>
        /// </remarks>
        [JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets the Alias of the folder.
        /// </summary>
        public string Alias => Name;

        /// <summary>
        /// Gets or sets the Id of the folder.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Date time of when the folder was created
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// The Id of the parent folder if nested in another.
        /// </summary>
        /// <remarks>
        /// Can be null
        /// </remarks>
        public Guid? ParentId { get; set; }
    }
}
