using System.Collections.Generic;
using System.Text.RegularExpressions;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Handles the local links of rich text values: {localLink:umb://document/...} links are dependencies,
    /// and legacy {localLink:1234} links, whose integer ids are local to an environment, become udi links.
    /// </summary>
    public class LocalLinkParser : LocalLinkParserBase
    {
        private static readonly Regex LocalLinkPattern = new Regex(@"\{localLink:(?<id>umb://[a-z-]+/[0-9a-fA-F]{32}|[0-9]+)\}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly IEntityService _entityService;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalLinkParser"/> class.
        /// </summary>
        public LocalLinkParser(IEntityService entityService)
        {
            _entityService = entityService;
        }

        /// <inheritdoc/>
        public override string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            return LocalLinkPattern.Replace(value, match =>
            {
                var id = match.Groups["id"].Value;

                if (int.TryParse(id, out var intId))
                {
                    // a legacy integer id: find the document it stands for; an unknown id is left as it is
                    var key = contextCache.GetEntityKeyById(_entityService, intId, UmbracoObjectTypes.Document);
                    if (key.Success == false) return match.Value;
                    var documentUdi = Udi.Create(Constants.UdiEntityType.Document, key.Result);
                    dependencies.Add(documentUdi);
                    return "{localLink:" + documentUdi + "}";
                }

                if (Udi.TryParse(id, out var udi))
                    dependencies.Add(udi);
                return match.Value;
            });
        }

        /// <inheritdoc/>
        /// <remarks>
        /// <para>Links are kept as udi links, which the CMS resolves in every environment.</para>
        /// </remarks>
        public override string FromArtifact(string value, IContextCache contextCache)
        {
            return value;
        }
    }
}
