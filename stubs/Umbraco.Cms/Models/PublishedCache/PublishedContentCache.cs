// Stand-in for the host CMS: the published content cache, read from the published state of the documents held.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Umbraco.Core.Models;
using Umbraco.Core.Models.PublishedContent;

namespace Umbraco.Core.PublishedCache
{
    /// <summary>
    /// Gives the published documents.
    /// </summary>
    public interface IPublishedContentCache
    {
        IPublishedContent GetById(int contentId);

        IPublishedContent GetById(Guid contentKey);

        IEnumerable<IPublishedContent> GetAtRoot();

        bool HasContent();

        /// <summary>
        /// Gets the route of a published document, or null when it is not published.
        /// </summary>
        string GetRouteById(int contentId, string culture = null);
    }

    /// <summary>
    /// A published content cache over the documents of the content store: a document is in the
    /// cache while it is published and not trashed.
    /// </summary>
    public class PublishedContentCache : IPublishedContentCache
    {
        private readonly Func<int, IContent> _getById;
        private readonly Func<Guid, IContent> _getByKey;
        private readonly Func<int, IEnumerable<IContent>> _getChildren;

        /// <param name="getById">Gets a document by id, or null.</param>
        /// <param name="getByKey">Gets a document by key, or null.</param>
        /// <param name="getChildren">Gets the children of a document (-1 for the root).</param>
        public PublishedContentCache(Func<int, IContent> getById, Func<Guid, IContent> getByKey, Func<int, IEnumerable<IContent>> getChildren)
        {
            _getById = getById;
            _getByKey = getByKey;
            _getChildren = getChildren;
        }

        public IPublishedContent GetById(int contentId) => Wrap(_getById(contentId));

        public IPublishedContent GetById(Guid contentKey) => Wrap(_getByKey(contentKey));

        public IEnumerable<IPublishedContent> GetAtRoot()
            => (_getChildren(Constants.System.Root) ?? Enumerable.Empty<IContent>()).OrderBy(x => x.SortOrder).Select(Wrap).Where(x => x != null).ToList();

        public bool HasContent() => GetAtRoot().Any();

        public string GetRouteById(int contentId, string culture = null) => GetById(contentId)?.GetRoute(culture);

        private PublishedDocument Wrap(IContent content)
            => content != null && content.Published && !content.Trashed ? new PublishedDocument(content, this) : null;

        /// <summary>
        /// Makes a url segment of a name: lower case letters and digits, other runs become "-".
        /// </summary>
        public static string ToUrlSegment(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        private class PublishedDocument : IPublishedContent
        {
            private readonly IContent _content;
            private readonly PublishedContentCache _cache;

            public PublishedDocument(IContent content, PublishedContentCache cache)
            {
                _content = content;
                _cache = cache;
            }

            public int Id => _content.Id;

            public Guid Key => _content.Key;

            public string Name => _content.PublishName ?? _content.Name;

            public int Level => _content.Level;

            public string Path => _content.Path;

            public int SortOrder => _content.SortOrder;

            public IPublishedContent Parent => _content.ParentId > 0 ? _cache.GetById(_content.ParentId) : null;

            public IEnumerable<IPublishedContent> Children
                => (_cache._getChildren(_content.Id) ?? Enumerable.Empty<IContent>()).OrderBy(x => x.SortOrder).Select(_cache.Wrap).Where(x => x != null).ToList();

            /// <summary>
            /// The first root document has the route "/"; below a root, the route is made of the url
            /// segments of the ancestors under the root and of the document.
            /// </summary>
            public string GetRoute(string culture = null)
            {
                var segments = new List<string>();
                IPublishedContent current = this;
                while (current.Parent != null)
                {
                    segments.Insert(0, ((PublishedDocument) current).Segment(culture));
                    current = current.Parent;
                }
                if (segments.Count > 0)
                    return "/" + string.Join("/", segments) + "/";
                var first = _cache.GetAtRoot().FirstOrDefault();
                return first != null && first.Id == Id ? "/" : "/" + Segment(culture) + "/";
            }

            private string Segment(string culture)
            {
                var name = string.IsNullOrEmpty(culture) ? Name : _content.GetCultureName(culture) ?? Name;
                return ToUrlSegment(name);
            }
        }
    }
}
