using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;

//A data source is a provider that reads values from a source outside Umbraco Forms.
namespace Umbraco.Deploy.Forms.Artifacts
{
    /// <summary>
    /// Represents a DataSource artifact.
    /// </summary>
    public sealed class DataSourceArtifact : DeployArtifactBase<Umbraco.Core.GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceArtifact" /> class.
        /// </summary>
        /// <param name="udi">Udi of the item the artifact is representing.</param>
        /// <param name="dependencies">Dependencies for the artifact.</param>
        public DataSourceArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// Gets the Key of the data source.
        /// </summary>
        /// <remarks>
        /// <para>Ignored for serialization, as some like to just compare udi's to determine equality.</para>
        /// </remarks>
        [JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets the Alias of the data source.
        /// </summary>
        public string Alias => Name;

        /// <summary>
        /// Gets or sets the Id of the data source.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Settings of the data source.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }

        /// <summary>
        /// Gets or sets the Id of the data source type provider.
        /// </summary>
        public Guid FormDataSourceTypeId { get; set; }

        /// <summary>
        /// Gets or sets if the data source is valid.
        /// </summary>
        public bool Valid { get; set; }
    }
}
