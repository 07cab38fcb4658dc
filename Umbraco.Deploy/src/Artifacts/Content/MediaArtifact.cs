using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.PublishedCache;
using Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers;

namespace Umbraco.Deploy.Artifacts.Content
{
    /// <summary>
    /// Represents a media artifact.
    /// </summary>
    public class MediaArtifact : ContentArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MediaArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public MediaArtifact(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        public string Alias => Name;

        /// <summary>
        /// Gets or sets the properties for all/invariant cultures, and segments.
        /// </summary>
        /// <remarks>
        /// <para>Indexed by property type alias + segment, then by culture.</para>
        /// <para>The invariant culture is represented by a null culture.</para>
        /// </remarks>
        public IDictionary<string, IDictionary<string, PropertyValueWithSegments>> Properties { get; set; }
    }
}
