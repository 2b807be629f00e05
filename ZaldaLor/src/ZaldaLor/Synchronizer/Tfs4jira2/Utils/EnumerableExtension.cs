/*
 * Small sequence helpers: listing items as prefixed lines, a negated Any, a null-tolerant
 * emptiness test, and wrapping one value as a one-element sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Utils
{
    public static class EnumerableExtension
    {
        public static string IterateToString(this IEnumerable enumerable, string linePrefix = "\t", string lineSufix = "")
        {
            var sb = new StringBuilder();
            
            foreach (var item in enumerable)
            {
                // Each item is preceded by a newline, so the output starts with one. For example,
                // [1,2] with the defaults gives "\n\t1\n\t2".
                sb.Append($"\n{linePrefix}{item}{lineSufix}");    
            }
            
            return sb.ToString();
        }

        public static bool None<T>(this IEnumerable<T> source, System.Func<T,bool> predicate)
        {
            return !source.Any(predicate);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }
            // Collections answer from Count without enumerating. Other sequences are probed with
            // Any, which starts enumerating and so runs a lazy source's code.
            if (enumerable is ICollection<T> collection)
            {
                return collection.Count < 1;
            }
            return !enumerable.Any();
        }

        /// <summary>
        /// Null counts as empty, so IsNotEmpty on null returns false instead of throwing.
        /// </summary>
        public static bool IsNotEmpty<T>(this IEnumerable<T> enumerable)
        {
            return !enumerable.IsNullOrEmpty();
        }
        
        /// <summary>
        /// The sequence is produced lazily when enumerated, and a null item yields one element that
        /// is null.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }
    }
}
