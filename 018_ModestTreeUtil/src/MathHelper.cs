using UnityEngine;

namespace ModestTree.Util
{
    public static class MathHelper
    {
        /// <summary>
        /// The point turned about the pivot by the angle in degrees, counter-clockwise.
        /// </summary>
        public static Vector2 RotatePoint(Vector2 point, Vector2 pivot, float angle)
        {
            var radians = angle * Mathf.Deg2Rad;
            var cos = Mathf.Cos(radians);
            var sin = Mathf.Sin(radians);
            var offset = point - pivot;
            return pivot + new Vector2(offset.x * cos - offset.y * sin, offset.x * sin + offset.y * cos);
        }
    }
}
