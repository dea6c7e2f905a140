/*
 * Averages a sequence of 2D points in a single pass, summing and counting together.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace ModestTree.Util
{
    public static class LinqMoreExtensionsUnity
    {
        public static Vector2 Average(this IEnumerable<Vector2> positions)
        {
            var sum = Vector2.zero;
            int count = 0;

            foreach (var pos in positions)
            {
                sum += pos;
                count++;
            }

            // An empty sequence throws; otherwise (0,0) and (2,4) average to (1,2).
            if (count == 0)
            {
                throw new InvalidOperationException(
                    "Cannot compute average for an empty set.");
            }

            return sum / count;
        }
    }
}
