using System.Collections.Generic;
using UnityEngine.Events;

namespace ModestTree.Dalrelor
{
    // copied from https://github.com/Unity-Technologies/uGUI
    // A List pool to provide temporary Lists for layout calcs without GC allocs.
    // context: https://blogs.unity3d.com/2014/07/01/optimizing-the-ui/
    internal static class MgListPool<T>
    {
        // Object pool to avoid allocations.
        private static readonly MgObjectPool<List<T>> s_ListPool = new MgObjectPool<List<T>>(
            null,
            l =>
            {
                // Lists are cleared on release, so Get always hands out an empty list.
                l.Clear();
            });

        /// <summary>
        /// Gets a List object from the pool.
        /// </summary>
        public static List<T> Get()
        {
            return s_ListPool.Get();
        }

        /// <summary>
        /// Returns a list to the pool.
        /// </summary>
        /// <param name="toRelease">The list to release.</param>
        public static void Release(List<T> toRelease)
        {
            // After release, the caller must not keep using the list, because a later Get may hand
            // it to someone else.
            s_ListPool.Release(toRelease);
        }
    }
}
