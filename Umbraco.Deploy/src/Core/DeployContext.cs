using System;
using System.Collections.Generic;
using System.Threading;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// The context of the processing of one package: the connectors share its items and its
    /// sequence while the artifacts of the package are processed.
    /// </summary>
    public class DeployContext : IDeployContext
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        private int _seq;

        /// <summary>
        /// Gets or sets the identifier of the session.
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// Gets or sets the source of the files of the package.
        /// </summary>
        public IFileSource FileSource { get; set; }

        /// <summary>
        /// Gets or sets the cancellation token of the processing.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets the items that the connectors share during the processing.
        /// </summary>
        public IDictionary<string, object> Items => _items;

        /// <summary>
        /// Gets the item stored under a key, or the default value when there is none.
        /// </summary>
        public T Item<T>(string key)
        {
            return _items.TryGetValue(key, out var value) && value is T item ? item : default(T);
        }

        /// <summary>
        /// Gets the next number of the sequence, starting at 1; it is used to build unique
        /// temporary names.
        /// </summary>
        public int NextSeq()
        {
            return Interlocked.Increment(ref _seq);
        }
    }
}
