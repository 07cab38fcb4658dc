using Umbraco.Core;

namespace Umbraco.Deploy.Artifacts.ContentType
{
    /// <summary>
    /// Represents a media type artifact.
    /// </summary>
    public class MediaTypeArtifact : ContentTypeArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MediaTypeArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public MediaTypeArtifact(GuidUdi udi)
            : base(udi)
        { }
    }
}
