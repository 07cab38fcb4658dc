using System;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a cache for a single request connection context.
    /// </summary>
    public interface IContextCache
    {
        /// <summary>
        /// Stores an item in the cache.
        /// </summary>
        /// <typeparam name="T">The type of the item.</typeparam>
        /// <param name="key">The key identifying the item in the cache.</param>
        /// <param name="item">The item.</param>
        void Create<T>(string key, T item);

        /// <summary>
        /// Gets an item from the cache or creates and stores it if it does not exist.
        /// </summary>
        /// <typeparam name="T">The type of the item.</typeparam>
        /// <param name="key">The key identifying the item in the cache.</param>
        /// <param name="factory">A function creating the item.</param>
        /// <returns>The item.</returns>
        T GetOrCreate<T>(string key, Func<T> factory);

        /// <summary>
        /// Drops every cached item. Later GetOrCreate calls run their factories again.
        /// </summary>
        void Clear();
    }
}
