// Stand-in for the host CMS: the base of the collections that collection builders create.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// A read-only collection of items, in the order the builder gave them.
    /// </summary>
    public abstract class BuilderCollectionBase<TItem> : IEnumerable<TItem>
    {
        private readonly TItem[] _items;

        protected BuilderCollectionBase(IEnumerable<TItem> items)
        {
            _items = items?.ToArray() ?? new TItem[0];
        }

        public int Count => _items.Length;

        public IEnumerator<TItem> GetEnumerator() => ((IEnumerable<TItem>) _items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
