/*
 * Builds and tests Unity layer bitmasks with one bit per layer.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public static class LayerMaskHelper
    {
        public static int OnlyIncluding(params int[] layers)
        {
            return MakeMask(layers);
        }

        public static int EverythingBut(params int[] layers)
        {
            return ~MakeMask(layers);
        }

        public static bool ContainsLayer(this LayerMask layerMask, int layer)
        {
            return (layerMask.value & (1 << layer)) != 0;
        }

        private static int MakeMask(params int[] layers)
        {
            int res = 0;

            foreach (var layer in layers)
            {
                // Layers 0 and 3 give 1 | 8 = 9, and EverythingBut returns ~9; keep layers within
                // 0 to 31.
                res = res | (1 << layer);
            }

            return res;
        }
    }
}
