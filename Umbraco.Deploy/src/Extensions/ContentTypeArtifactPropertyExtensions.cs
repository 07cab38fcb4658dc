using Umbraco.Core.Models;

namespace Umbraco.Deploy.Extensions
{
    /// <summary>
    /// Maps a property's culture and segment flags onto one variation value.
    /// </summary>
    public static class ContentTypeArtifactPropertyExtensions
    {
        /// <summary>
        /// Both flags give CultureAndSegment, one flag gives its own value, and neither gives
        /// Nothing.
        /// </summary>
        public static ContentVariation GetContentVariation(this Artifacts.ContentType.ContentTypeArtifactBase.PropertyType propertyType)
        {
            if (propertyType.VariesByCulture && propertyType.VariesBySegment)
            {
                return ContentVariation.CultureAndSegment;
            }
            if (propertyType.VariesByCulture && propertyType.VariesBySegment == false)
            {
                return ContentVariation.Culture;
            }
            if (propertyType.VariesBySegment && propertyType.VariesByCulture == false)
            {
                return ContentVariation.Segment;
            }
            return ContentVariation.Nothing;
        }
    }
}
