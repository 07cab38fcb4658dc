using System.Collections.Generic;

namespace Umbraco.Deploy.Extensions
{
    internal static class ListExtensions
    {
        /// <summary>
        /// Puts an item in the place of another, keeping the order of the list; an item that is not
        /// in the list is not replaced.
        /// </summary>
        /// <returns><c>true</c> when the item was found and replaced.</returns>
        public static bool Replace<T>(this IList<T> list, T oldItem, T newItem)
        {
            var index = list.IndexOf(oldItem);
            if (index < 0) return false;
            list[index] = newItem;
            return true;
        }
    }
}
