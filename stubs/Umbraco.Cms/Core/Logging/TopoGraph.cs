// Stand-in for the host CMS: sorts items so that each comes after the items it depends on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Logging
{
    /// <summary>
    /// A graph of items identified by keys, with dependencies between them, that can be sorted topologically.
    /// Dependencies on keys that are not in the graph are ignored.
    /// </summary>
    public class TopoGraph<TKey, TItem>
    {
        private readonly Func<TItem, TKey> _getKey;
        private readonly Func<TItem, IEnumerable<TKey>> _getDependencies;
        private readonly Dictionary<TKey, TItem> _items = new Dictionary<TKey, TItem>();
        private readonly List<TKey> _order = new List<TKey>();

        public TopoGraph(Func<TItem, TKey> getKey, Func<TItem, IEnumerable<TKey>> getDependencies)
        {
            _getKey = getKey ?? throw new ArgumentNullException(nameof(getKey));
            _getDependencies = getDependencies ?? throw new ArgumentNullException(nameof(getDependencies));
        }

        private void AddItem(TItem item)
        {
            var key = _getKey(item);
            if (!_items.ContainsKey(key)) _order.Add(key);
            _items[key] = item;
        }

        public void AddItems(IEnumerable<TItem> items)
        {
            foreach (var item in items) AddItem(item);
        }

        /// <summary>
        /// Gets the items, each after the items of the graph it depends on, otherwise in the order they were added.
        /// </summary>
        /// <exception cref="InvalidOperationException">The dependencies make a cycle.</exception>
        public IEnumerable<TItem> GetSortedItems()
        {
            var sorted = new List<TItem>(_items.Count);
            var done = new HashSet<TKey>();
            var visiting = new HashSet<TKey>();

            void Visit(TKey key)
            {
                if (done.Contains(key)) return;
                if (!visiting.Add(key))
                    throw new InvalidOperationException($"Cycle detected while sorting: item \"{key}\" depends on itself.");
                var item = _items[key];
                foreach (var dependency in _getDependencies(item) ?? Enumerable.Empty<TKey>())
                {
                    if (dependency == null || !_items.ContainsKey(dependency) || EqualityComparer<TKey>.Default.Equals(dependency, key)) continue;
                    Visit(dependency);
                }
                visiting.Remove(key);
                done.Add(key);
                sorted.Add(item);
            }

            foreach (var key in _order) Visit(key);
            return sorted;
        }
    }
}
