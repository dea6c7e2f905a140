/*
 * Formats a fixed set of value types as short comma-separated text and returns null for anything
 * else, so the caller can choose another way to show it. Checks run in order, which lets enums be
 * handled before the generic primitive test.
 */
using UnityEngine;
using ModestTree;

// Converts primitive data (float, Quaternion, Color, etc.) to string for the editor user interface
// See the use of this in ModelFormatter.cs in the Explorer project

namespace ModestTree.Mellevo
{
    public static class PrimitiveToStringHandler
    {
        public static string TryConvert(object value)
        {
            // A null value throws here, because GetType needs an instance.
            var type = value.GetType();

            if (type.IsEnum())
            {
                return value.ToString();
            }

            if (type.IsPrimitive())
            {
                return value.ToString();
            }

            // Color is converted to Color32 and then formatted by the recursive call, so
            // components show as 0 to 255; opaque red becomes 255, 0, 0, 255.
            if (value is Color)
            {
                return TryConvert((Color32)(Color)value);
            }

            if (value is Color32)
            {
                var color = (Color32)value;
                return string.Format("{0}, {1}, {2}, {3}", color.r, color.g, color.b, color.a);
            }

            if (value is Vector3)
            {
                var vector = (Vector3)value;
                return string.Format("{0:0.00}, {1:0.00}, {2:0.00}", vector.x, vector.y, vector.z);
            }

            if (value is Vector2)
            {
                var vector = (Vector2)value;
                return string.Format("{0:0.00}, {1:0.00}", vector.x, vector.y);
            }

            // Rotations are shown as Euler angles in degrees, not as the four quaternion
            // components.
            if (value is Quaternion)
            {
                var quat = (Quaternion)value;
                var euler = quat.eulerAngles;
                return string.Format("{0:0.00}, {1:0.00}, {2:0.00}", euler.x, euler.y, euler.z);
            }

            if (value is MultiCoord)
            {
                var multicoord = (MultiCoord)value;
                // Example: Relative(0.5) shows as 0.50 (R).
                return string.Format("{0:0.00} ({1})", multicoord.Value, multicoord.IsRelative ? "R" : "A");
            }

            return null;
        }
    }
}
