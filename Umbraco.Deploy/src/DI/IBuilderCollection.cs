using System.Collections.Generic;

namespace Umbraco.Deploy.DI
{
    /// <summary>
    /// Provides an enumerable collection of build items.
    /// </summary>
    /// <typeparam name="TItem">The type of the items.</typeparam>
    internal interface IBuilderCollection<out TItem> : IEnumerable<TItem>
    {
        /// <summary>
        /// Number of items, available without enumerating the collection.
        /// </summary>
        int Count { get; }
    }
}
