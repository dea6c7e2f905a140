using System.Collections.Generic;
using System.Linq;

namespace ModestTree
{
    public static class LinqExtensions
    {
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        public static bool IsEmpty<T>(this IEnumerable<T> values)
        {
            return !values.Any();
        }

        public static bool ContainsItem<T>(this IEnumerable<T> values, T item)
        {
            return values.Contains(item);
        }

        /// <summary>
        /// The one item; the default when there is none or more than one.
        /// </summary>
        public static T OnlyOrDefault<T>(this IEnumerable<T> values)
        {
            var list = values.Take(2).ToList();
            return list.Count == 1 ? list[0] : default(T);
        }

        /// <summary>
        /// Each value that occurs more than once, given once.
        /// </summary>
        public static IEnumerable<T> GetDuplicates<T>(this IEnumerable<T> values)
        {
            return values.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key);
        }

        public static bool TryGetFirst<T>(this IEnumerable<T> values, System.Func<T, bool> predicate, out T first)
        {
            foreach (var value in values)
            {
                if (predicate(value))
                {
                    first = value;
                    return true;
                }
            }

            first = default(T);
            return false;
        }

        /// <summary>
        /// The items last to first, without changing the source.
        /// </summary>
        public static IEnumerable<T> Reversed<T>(this IEnumerable<T> values)
        {
            return values.Reverse();
        }
    }
}
