// Stand-in for the host CMS: rebuilds the host's search indexes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Examine
{
    /// <summary>
    /// Rebuilds the search indexes that the host holds. Each index is given as a name and the
    /// action that rebuilds it; the stand-in host registers none by default.
    /// </summary>
    public class IndexRebuilder
    {
        private readonly object _locker = new object();
        private readonly Dictionary<string, Action> _indexes = new Dictionary<string, Action>();
        private readonly HashSet<string> _built = new HashSet<string>();

        /// <summary>
        /// Adds an index that <see cref="RebuildIndexes"/> rebuilds.
        /// </summary>
        internal void AddIndex(string name, Action rebuild)
        {
            lock (_locker)
            {
                _indexes[name] = rebuild;
            }
        }

        /// <summary>
        /// Rebuilds the indexes (with <paramref name="onlyEmptyIndexes"/>, only those never built).
        /// </summary>
        public void RebuildIndexes(bool onlyEmptyIndexes)
        {
            List<KeyValuePair<string, Action>> indexes;
            lock (_locker)
            {
                indexes = _indexes.Where(x => onlyEmptyIndexes == false || _built.Contains(x.Key) == false).ToList();
            }

            foreach (var index in indexes)
            {
                index.Value();
                lock (_locker)
                {
                    _built.Add(index.Key);
                }
            }
        }
    }
}
