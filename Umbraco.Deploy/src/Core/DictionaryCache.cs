using System;
using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a context cache stored in an IDictionary.
    /// </summary>
    public class DictionaryCache : IContextCache
    {
        /// <summary>
        /// May be shared with other code; entries from several caches can live in the same
        /// dictionary, separated only by their key prefixes.
        /// </summary>
        protected readonly IDictionary<string, object> _items;
        protected readonly string _prefix;

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryCache"/> class.
        /// </summary>
        /// <para>The DictionaryCache is cleared when a new instance is created.</para>
        public DictionaryCache()
            : this(new Dictionary<string, object>(), null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryCache"/> class.
        /// </summary>
        /// <param name="items">An items list.</param>
        /// <param name="prefix">An optional key prefix.</param>
        protected DictionaryCache(IDictionary<string, object> items, string prefix)
        {
            // A null prefix is allowed and joins the key as nothing, so keys are stored exactly as
            // given.
            _items = items ?? throw new ArgumentNullException(nameof(items));
            _prefix = prefix;
        }

        /// <inheritdoc/>
        public void Create<T>(string key, T item)
        {
            // The prefix is added here as well as in GetOrCreate, so values written by Create are
            // found by GetOrCreate under the same key.
            key = _prefix + key;
            _items[key] = item;
        }

        /// <inheritdoc/>
        public T GetOrCreate<T>(string key, Func<T> factory)
        {
            key = _prefix + key;

            // A stored null, or a value of another type, fails the type test, so the factory runs
            // again and replaces the entry. A cached null therefore does not stop a repeated call
            // for a reference type.
            if (_items.TryGetValue(key, out var o) && o is T ivalue)
                return ivalue;

            // If the factory throws, nothing is stored and the exception reaches the caller.
            ivalue = factory();
            _items[key] = ivalue; // cache whatever it is, incl. null

            return ivalue;
        }

        /// <inheritdoc/>
        public void Clear()
        {
            // With no prefix the cache owns every key, so the whole dictionary is emptied.
            if (_prefix == null)
            {
                _items.Clear();
                return;
            }

            // With a prefix, only this cache's entries are removed, using an ordinal match;
            // entries under other prefixes and null keys are kept.
            _items.RemoveAll(x => x.Key?.StartsWith(_prefix, StringComparison.Ordinal) ?? false);
        }
    }
}
