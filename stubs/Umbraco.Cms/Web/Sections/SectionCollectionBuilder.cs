// Stand-in for the host CMS: the builder of the back-office sections.
using Umbraco.Core.Composing;
using Umbraco.Core.Models.Sections;

namespace Umbraco.Web.Sections
{
    /// <summary>
    /// Builds the back-office sections, in the order they are appended.
    /// </summary>
    public class SectionCollectionBuilder : OrderedCollectionBuilderBase<SectionCollectionBuilder, SectionCollection, ISection>
    {
        protected override SectionCollectionBuilder This => this;
    }
}
