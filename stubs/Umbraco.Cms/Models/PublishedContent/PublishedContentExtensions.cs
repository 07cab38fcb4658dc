// Stand-in for the host CMS: extension methods on published content.
using System;
using System.Collections.Generic;
using System.Web;
using Umbraco.Core.Models.PublishedContent;

namespace Umbraco.Core
{
    public static class PublishedContentExtensions
    {
        /// <summary>
        /// Gets the content and all its published descendants, depth first.
        /// </summary>
        public static IEnumerable<IPublishedContent> DescendantsOrSelf(this IPublishedContent content)
        {
            yield return content;
            foreach (var child in content.Children)
            {
                foreach (var x in child.DescendantsOrSelf())
                    yield return x;
            }
        }

        /// <summary>
        /// Gets the url of the content; the absolute form takes the scheme and host of the current request.
        /// </summary>
        public static string Url(this IPublishedContent content, string culture = null, UrlMode mode = UrlMode.Default)
        {
            var route = content.GetRoute(culture);
            if (route == null || mode != UrlMode.Absolute) return route;
            var request = HttpContext.Current?.Request;
            if (request == null) return route;
            return new Uri(request.Url, route).ToString();
        }
    }
}
