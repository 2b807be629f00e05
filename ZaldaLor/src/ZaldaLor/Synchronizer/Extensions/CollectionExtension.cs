/*
 * Collection helpers: an emptiness test that also accepts null, and DistinctBy, which keeps the
 * first element seen for each key.
 */
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Extensions
{
    public static class CollectionExtension
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// Lazy, so nothing runs until enumeration. Keys are compared with the HashSet's default
        /// equality; for example, keys A, B, A over items x, y, z yield x and y.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
