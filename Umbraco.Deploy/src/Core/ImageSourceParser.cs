using System.Collections.Generic;
using System.Text.RegularExpressions;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Handles the images of rich text values: an image's data-udi attribute makes its media item a dependency,
    /// and a legacy rel attribute holding a local media id is turned into a data-udi attribute.
    /// </summary>
    public class ImageSourceParser : ImageSourceParserBase
    {
        private static readonly Regex DataUdiPattern = new Regex(@"data-udi\s*=\s*[""'](?<udi>umb://[a-z-]+/[0-9a-fA-F]{32})[""']",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex ImageWithRelPattern = new Regex(@"<img\b[^>]*?\brel\s*=\s*[""'](?<id>[0-9]+)[""'][^>]*>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly IEntityService _entityService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageSourceParser"/> class.
        /// </summary>
        public ImageSourceParser(IEntityService entityService)
        {
            _entityService = entityService;
        }

        /// <inheritdoc/>
        public override string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            // legacy images identify their media by local id: add the udi that identifies it everywhere
            value = ImageWithRelPattern.Replace(value, match =>
            {
                if (DataUdiPattern.IsMatch(match.Value)
                    || int.TryParse(match.Groups["id"].Value, out var id) == false)
                    return match.Value;

                var key = contextCache.GetEntityKeyById(_entityService, id, UmbracoObjectTypes.Media);
                if (key.Success == false) return match.Value;

                var mediaUdi = Udi.Create(Constants.UdiEntityType.Media, key.Result);
                var tag = match.Value;
                var end = tag.EndsWith("/>") ? tag.Length - 2 : tag.Length - 1;
                return tag.Substring(0, end).TrimEnd() + " data-udi=\"" + mediaUdi + "\"" + (tag.EndsWith("/>") ? " />" : ">");
            });

            foreach (Match match in DataUdiPattern.Matches(value))
            {
                if (Udi.TryParse(match.Groups["udi"].Value, out var udi))
                    dependencies.Add(udi);
            }

            return value;
        }

        /// <inheritdoc/>
        /// <remarks>
        /// <para>Images keep their data-udi attribute, through which the CMS resolves the media in every environment.</para>
        /// </remarks>
        public override string FromArtifact(string value, IContextCache contextCache)
        {
            return value;
        }
    }
}
