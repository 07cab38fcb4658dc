using Umbraco.Core.Models;

namespace Umbraco.Deploy.Extensions
{
    /// <summary>
    /// Maps the two allow flags onto one variation value.
    /// </summary>
    public static class ContentTypeArtifactBaseExtensions
    {
        /// <summary>
        /// Both flags give CultureAndSegment, one flag gives its own value, and neither gives
        /// Nothing.
        /// </summary>
        public static ContentVariation GetContentVariationPermission(this Artifacts.ContentType.ContentTypeArtifactBase.ContentTypePermissions artifactPermission)
        {
            if (artifactPermission.AllowVaryingByCulture && artifactPermission.AllowVaryingBySegment)
            {
                return ContentVariation.CultureAndSegment;
            }
            if (artifactPermission.AllowVaryingByCulture && artifactPermission.AllowVaryingBySegment == false)
            {
                return ContentVariation.Culture;
            }
            if (artifactPermission.AllowVaryingBySegment && artifactPermission.AllowVaryingByCulture == false)
            {
                return ContentVariation.Segment;
            }
            return ContentVariation.Nothing;
        }
    }
}
