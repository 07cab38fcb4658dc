// Stand-in for the host CMS: the application caches.
using System;
using System.Collections.Concurrent;

namespace Umbraco.Core.Cache
{
    /// <summary>
    /// A cache of items by key, each made by a factory on first request.
    /// </summary>
    public interface IAppPolicyCache
    {
        /// <summary>
        /// Gets an item, made by the factory when the cache does not hold it yet.
        /// </summary>
        T GetCacheItem<T>(string key, Func<T> factory);

        /// <summary>
        /// Inserts an item, replacing any item of that key.
        /// </summary>
        void InsertCacheItem<T>(string key, Func<T> factory);

        /// <summary>
        /// Removes the item of a key.
        /// </summary>
        void ClearByKey(string key);
    }

    /// <summary>
    /// A cache held in memory for the life of the application.
    /// </summary>
    public class DictionaryAppCache : IAppPolicyCache
    {
        private readonly ConcurrentDictionary<string, Lazy<object>> _items = new ConcurrentDictionary<string, Lazy<object>>();

        public T GetCacheItem<T>(string key, Func<T> factory)
        {
            var item = _items.GetOrAdd(key, _ => new Lazy<object>(() => factory()));
            try
            {
                return item.Value is T value ? value : default;
            }
            catch
            {
                // a factory that failed is not cached
                _items.TryRemove(key, out _);
                throw;
            }
        }

        public void InsertCacheItem<T>(string key, Func<T> factory)
        {
            var value = factory();
            _items[key] = new Lazy<object>(() => value);
        }

        public void ClearByKey(string key) => _items.TryRemove(key, out _);
    }

    /// <summary>
    /// The caches of the application.
    /// </summary>
    public class AppCaches
    {
        public AppCaches()
            : this(new DictionaryAppCache())
        { }

        public AppCaches(IAppPolicyCache runtimeCache)
        {
            RuntimeCache = runtimeCache ?? throw new ArgumentNullException(nameof(runtimeCache));
        }

        /// <summary>
        /// Gets the cache that lives as long as the application.
        /// </summary>
        public IAppPolicyCache RuntimeCache { get; }
    }
}
