// Stand-in for the host CMS: the back-office sections.
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Models.Sections;

namespace Umbraco.Web.Sections
{
    /// <summary>
    /// The back-office sections, in order.
    /// </summary>
    public class SectionCollection : BuilderCollectionBase<ISection>
    {
        public SectionCollection(IEnumerable<ISection> items)
            : base(items)
        { }
    }
}
