using UnityEngine;

namespace ModestTree.Util
{
    public static class ColorUtil
    {
        /// <summary>
        /// The same colour with its alpha replaced.
        /// </summary>
        public static Color ChangeAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
