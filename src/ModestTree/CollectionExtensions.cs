using System;
using System.Collections.Generic;

namespace ModestTree
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// The index of the first item that matches, or -1 when none does.
        /// </summary>
        public static int IndexOf<T>(this IList<T> list, Func<T, bool> predicate)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (predicate(list[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Enqueues the items in their order.
        /// </summary>
        public static void EnqueueRange<T>(this Queue<T> queue, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                queue.Enqueue(item);
            }
        }
    }
}
