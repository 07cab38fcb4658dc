// Stand-in for the host CMS: the back office display models of a document.
using System.Collections.Generic;

namespace Umbraco.Web.Models.ContentEditing
{
    /// <summary>
    /// A document as the back office editor shows it, with one variant per culture.
    /// </summary>
    public class ContentItemDisplay
    {
        public IEnumerable<ContentVariantDisplay> Variants { get; set; }
    }

    /// <summary>
    /// One culture variant of a document as the back office editor shows it.
    /// </summary>
    public class ContentVariantDisplay
    {
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the language of the variant, or null for invariant content.
        /// </summary>
        public Language Language { get; set; }

        public string State { get; set; }
    }

    /// <summary>
    /// A language as the back office shows it.
    /// </summary>
    public class Language
    {
        public int Id { get; set; }

        public string IsoCode { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public bool IsMandatory { get; set; }
    }
}
