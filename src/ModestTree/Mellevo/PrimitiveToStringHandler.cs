/*
 * Turns enums, primitives and a few Unity value types into short display strings, returning null
 * for any other type.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class PrimitiveToStringHandler
    {
        public static string TryConvert(object value)
        {
            // GetType on a null value throws, so value must be non-null.
            var type = value.GetType();

            if (type.IsEnum)
            {
                return value.ToString();
            }

            if (type.IsPrimitive)
            {
                return value.ToString();
            }

            if (value is Color)
            {
                // Color is converted to Color32, whose 0-255 byte channels are then formatted by
                // the branch below; a channel of 1.0 becomes 255.
                return TryConvert((Color32)(Color)value);
            }

            if (value is Color32)
            {
                var color = (Color32)value;
                return "{0}, {1}, {2}, {3}".Fmt(color.r, color.g, color.b, color.a);
            }

            if (value is Vector3)
            {
                var vector = (Vector3)value;
                return "{0:0.00}, {1:0.00}, {2:0.00}".Fmt(vector.x, vector.y, vector.z);
            }

            if (value is Vector2)
            {
                var vector = (Vector2)value;
                return "{0:0.00}, {1:0.00}".Fmt(vector.x, vector.y);
            }

            if (value is Quaternion)
            {
                var q = (Quaternion)value;
                // Rotations are shown as their Euler angles in degrees.
                var angles = q.eulerAngles;
                return "{0:0.00}, {1:0.00}, {2:0.00}".Fmt(angles.x, angles.y, angles.z);
            }

            if (value is MultiCoord)
            {
                var vector = (MultiCoord)value;
                // Shows the value with R when relative and A otherwise, for example 1.50 (R).
                return "{0:0.00} ({1})".Fmt(vector.Value, (vector.IsRelative ? "R" : "A"));
            }

            return null;
        }
    }
}
