/*
 * Converts Vector3 and Quaternion values to comma-separated invariant-culture text and back,
 * checking the component count when reading.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Engine values as short culture-independent text, e.g. "1.5,0,-2" for a Vector3 and
    /// "0,0,0,1" for a Quaternion, for storing in saved data and statements.
    /// </summary>
    public static class SimpleUnitySerializer
    {
        public static string SerializeVector3(Vector3 value)
        {
            return Join(value.x, value.y, value.z);
        }

        public static Vector3 DeserializeVector3(string text)
        {
            var parts = Split(text, 3);
            return new Vector3(parts[0], parts[1], parts[2]);
        }

        public static string SerializeQuaternion(Quaternion value)
        {
            return Join(value.x, value.y, value.z, value.w);
        }

        public static Quaternion DeserializeQuaternion(string text)
        {
            var parts = Split(text, 4);
            return new Quaternion(parts[0], parts[1], parts[2], parts[3]);
        }

        static string Join(params float[] values)
        {
            // The R format round-trips, so parsing the text gives back the same float.
            return string.Join(",", values.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        }

        static float[] Split(string text, int count)
        {
            var parts = text.Split(',');
            // A wrong count, such as two numbers for a Vector3, fails this assertion before any
            // parsing.
            Assert.That(parts.Length == count, "Expected {0} comma-separated numbers in '{1}'", count, text);
            // NumberStyles.Float accepts spaces around each number and exponents such as 1E-05.
            // Text that is not a number throws FormatException.
            return parts.Select(x => float.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
