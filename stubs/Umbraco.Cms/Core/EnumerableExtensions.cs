// Stand-in for the host CMS: helpers on sequences and dictionaries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source)
            where T : class
            => source.Where(x => x != null);

        public static IEnumerable<T> NullAsEmpty<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        /// <summary>
        /// Splits a sequence into groups of at most <paramref name="groupSize"/> items.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> InGroupsOf<T>(this IEnumerable<T> source, int groupSize)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (groupSize <= 0) throw new ArgumentException("Must be greater than zero.", nameof(groupSize));
            var group = new List<T>(groupSize);
            foreach (var item in source)
            {
                group.Add(item);
                if (group.Count < groupSize) continue;
                yield return group;
                group = new List<T>(groupSize);
            }
            if (group.Count > 0) yield return group;
        }

        /// <summary>
        /// Runs a selector on each group of at most <paramref name="groupSize"/> items, and concatenates the results.
        /// </summary>
        public static IEnumerable<TResult> SelectByGroups<TResult, TSource>(this IEnumerable<TSource> source, Func<IEnumerable<TSource>, IEnumerable<TResult>> selector, int groupSize)
            => source.InGroupsOf(groupSize).SelectMany(selector);

        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> values)
        {
            var set = new HashSet<T>(source);
            return values.Any(set.Contains);
        }

        public static bool ContainsAll<T>(this IEnumerable<T> source, IEnumerable<T> values)
        {
            var set = new HashSet<T>(source);
            return values.All(set.Contains);
        }

        /// <summary>
        /// Tells whether a sequence of strings contains a string, ignoring case.
        /// </summary>
        public static bool InvariantContains(this IEnumerable<string> source, string value)
            => source.Contains(value, StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Removes the entries of a dictionary that match a predicate.
        /// </summary>
        public static void RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, bool> predicate)
        {
            foreach (var entry in dictionary.Where(predicate).ToList())
                dictionary.Remove(entry.Key);
        }

        /// <summary>
        /// Gets the value of a key, or the default value when the dictionary holds no such key.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public static class KeyValuePairExtensions
    {
        /// <summary>
        /// Deconstructs a key-value pair into its key and its value.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
