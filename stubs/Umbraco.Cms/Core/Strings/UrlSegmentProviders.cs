// Stand-in for the host CMS: the providers of the url segments of content items.
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Models;

namespace Umbraco.Core.Strings
{
    /// <summary>
    /// Gives the url segment of a content item, or null to let another provider give it.
    /// </summary>
    public interface IUrlSegmentProvider
    {
        string GetUrlSegment(IContentBase content, string culture = null);
    }

    /// <summary>
    /// The url segment providers, in order.
    /// </summary>
    public class UrlSegmentProviderCollection : BuilderCollectionBase<IUrlSegmentProvider>
    {
        public UrlSegmentProviderCollection(IEnumerable<IUrlSegmentProvider> items)
            : base(items)
        { }
    }
}
