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

        /// <summary>
        /// An angle in degrees brought within one turn of zero, then clamped to min..max (a pitch
        /// of 370 clamps as 10).
        /// </summary>
        public static float ClampAngle(float angle, float min, float max)
        {
            if (angle < -360f)
            {
                angle += 360f;
            }
            if (angle > 360f)
            {
                angle -= 360f;
            }
            return Mathf.Clamp(angle, min, max);
        }
    }
}
