using System;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree
{
    public static class SequenceExtensions
    {
        /// <summary>
        /// The index of the first element equal to value, or -1.
        /// </summary>
        public static int IndexOf<T>(this T[] values, T value)
        {
            return Array.IndexOf(values, value);
        }

        /// <summary>
        /// The index of the first element equal to value, or -1.
        /// </summary>
        public static int IndexOf<T>(this IReadOnlyList<T> values, T value)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < values.Count; i++)
            {
                if (comparer.Equals(values[i], value))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The elements for which the predicate does not hold.
        /// </summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> values, Func<T, bool> predicate)
        {
            return values.Where(x => !predicate(x));
        }
    }
}
