// Stand-in for the host CMS: maps a document to the variants that the back office editor shows (the CMS keeps this
// mapper in its web assembly and does not make it public).
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Web.Models.ContentEditing;

namespace Umbraco.Web.Models.Mapping
{
    /// <summary>
    /// Maps a document to one variant per language when its type varies by culture, else to one invariant variant.
    /// </summary>
    internal class ContentVariantMapper
    {
        private readonly ILocalizationService _localizationService;

        public ContentVariantMapper(ILocalizationService localizationService, ILocalizedTextService localizedTextService)
        {
            _localizationService = localizationService;
        }

        public IEnumerable<ContentVariantDisplay> Map(IContent source, MapperContext context)
        {
            if (!source.ContentType.VariesByCulture())
                return new List<ContentVariantDisplay> { new ContentVariantDisplay { Name = source.Name, State = State(source, null) } };

            return _localizationService.GetAllLanguages().Select(language => new ContentVariantDisplay
            {
                Name = source.GetCultureName(language.IsoCode),
                Language = new ContentEditing.Language
                {
                    Id = language.Id,
                    IsoCode = language.IsoCode,
                    Name = language.CultureName,
                    IsDefault = language.IsDefault,
                    IsMandatory = language.IsMandatory
                },
                State = State(source, language.IsoCode)
            }).ToList();
        }

        /// <summary>
        /// The saved state of a variant: NotCreated, Draft, Published or PublishedPendingChanges.
        /// </summary>
        private static string State(IContent content, string culture)
        {
            if (culture != null && !content.AvailableCultures.Contains(culture))
                return "NotCreated";
            var published = culture == null ? content.Published : content.PublishedCultures.Contains(culture);
            if (!published)
                return "Draft";
            return content.Edited ? "PublishedPendingChanges" : "Published";
        }
    }
}
