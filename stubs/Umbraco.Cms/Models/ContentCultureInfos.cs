// Stand-in for the host CMS: the name and date of a content item in one culture, and their collection.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// The name of a content item in one culture, with the date it was set.
    /// </summary>
    public class ContentCultureInfos
    {
        public ContentCultureInfos(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture)) throw new ArgumentException("Culture is null or empty.", nameof(culture));
            Culture = culture;
        }

        public string Culture { get; }

        /// <summary>
        /// Setting Name or Date here records no change, unlike Umbraco's culture infos, which track
        /// their changed properties.
        /// </summary>
        public string Name { get; set; }

        public DateTime Date { get; set; }
    }

    /// <summary>
    /// The culture infos of a content item, by culture (case-insensitive).
    /// </summary>
    public class ContentCultureInfosCollection : IEnumerable<ContentCultureInfos>
    {
        private readonly Dictionary<string, ContentCultureInfos> _items = new Dictionary<string, ContentCultureInfos>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _order = new List<string>();

        public int Count => _items.Count;

        public IEnumerable<string> Keys => _order.AsReadOnly();

        public IEnumerable<ContentCultureInfos> Values
        {
            get
            {
                foreach (var key in _order)
                    yield return _items[key];
            }
        }

        public ContentCultureInfos this[string culture] => _items[culture];

        public bool ContainsKey(string culture) => culture != null && _items.ContainsKey(culture);

        public bool TryGetValue(string culture, out ContentCultureInfos infos)
        {
            infos = null;
            return culture != null && _items.TryGetValue(culture, out infos);
        }

        public void AddOrUpdate(string culture, string name, DateTime date)
        {
            if (!_items.TryGetValue(culture, out var infos))
            {
                _items[culture] = infos = new ContentCultureInfos(culture);
                _order.Add(culture);
            }
            infos.Name = name;
            infos.Date = date;
        }

        public bool Remove(string culture)
        {
            if (culture == null || !_items.TryGetValue(culture, out var infos)) return false;
            _items.Remove(culture);
            _order.Remove(infos.Culture);
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            _order.Clear();
        }

        public IEnumerator<ContentCultureInfos> GetEnumerator() => Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
