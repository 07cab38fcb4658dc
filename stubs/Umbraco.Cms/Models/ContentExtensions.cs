// Stand-in for the host CMS: extension methods on content items.
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.PublishedCache;
using Umbraco.Core.Strings;

namespace Umbraco.Core
{
    public static class ContentExtensions
    {
        /// <summary>
        /// Gets the url segment of a content item from the first provider that gives one; without one,
        /// the segment is made of the name.
        /// </summary>
        public static string GetUrlSegment(this IContentBase content, IEnumerable<IUrlSegmentProvider> urlSegmentProviders, string culture = null)
        {
            var segment = urlSegmentProviders?.Select(x => x.GetUrlSegment(content, culture)).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            return segment ?? PublishedContentCache.ToUrlSegment(string.IsNullOrEmpty(culture) ? content.Name : content.GetCultureName(culture));
        }
    }
}
