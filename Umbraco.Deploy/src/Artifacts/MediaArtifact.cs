using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Media has no versions; its property values are kept as strings keyed by alias.
    /// </summary>
    public class MediaArtifact : ContentArtifactBase
    {
        public MediaArtifact(GuidUdi udi)
            : base(udi)
        { }

        // udi is the content Guid

        /// <summary>
        /// Gets the media alias.
        /// </summary>
        public string Alias => Name;

        public IDictionary<string, string> Properties { get; set; }
    }
}
