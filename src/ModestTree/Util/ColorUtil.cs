using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Colour shades used for hover states and click blockers.
    /// </summary>
    public static class ColorUtil
    {
        /// <summary>
        /// The same colour with its alpha replaced.
        /// </summary>
        public static Color ChangeAlpha(this Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// The colour with its red, green and blue scaled down by the amount (0 keeps it, 1 gives
        /// black); alpha is kept.
        /// </summary>
        public static Color MakeDarker(Color color, float amount)
        {
            var factor = Mathf.Clamp01(1f - amount);
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }
    }
}
