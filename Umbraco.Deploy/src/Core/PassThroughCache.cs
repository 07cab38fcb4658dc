using System;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a context cache that does not cache anything but passes through requests.
    /// </summary>
    public sealed class PassThroughCache : IContextCache
    {
        #region Singleton

        /// <summary>
        /// Gets the unique instance of PassThroughCache.
        /// </summary>
        public static PassThroughCache Instance { get; } = new PassThroughCache();

        /// <summary>
        /// The constructor is private, so Instance is the only object of this type; it holds no
        /// state to share between callers.
        /// </summary>
        private PassThroughCache()
        { }

        #endregion

        /// <inheritdoc/>
        public void Create<T>(string key, T item)
        { }

        /// <inheritdoc/>
        public T GetOrCreate<T>(string key, Func<T> factory)
            => factory();

        /// <inheritdoc/>
        public void Clear()
        { }
    }
}
