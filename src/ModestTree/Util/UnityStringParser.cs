using System;
using System.Globalization;
using UnityEngine;
using ModestTree;

namespace ModestTree.Util
{
    public static class UnityStringParser
    {
        public static T Parse<T>(string value, CultureInfo culture)
        {
            return (T)Parse(typeof(T), value, culture);
        }

        /// <summary>
        /// Parse asserts on failure; the return of null is reached only when the assert does not
        /// throw.
        /// </summary>
        public static object Parse(Type type, string valueStr, CultureInfo culture)
        {
            object value;

            if (!TryParse(type, valueStr, culture, out value))
            {
                Assert.That(false, "Unable to convert value '" + valueStr + "' to type '" + type.Name + "'");
                return null;
            }

            return value;
        }

        public static bool TryParse<T>(string valueStr, CultureInfo culture, out T value)
        {
            object objValue;

            if (TryParse(typeof(T), valueStr, culture, out objValue))
            {
                // The cast to T throws when T does not match the produced value.
                value = (T)objValue;
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Tries the general StringParser first; the engine types below are used only when it
        /// fails.
        /// </summary>
        public static bool TryParse(Type type, string valueStr, CultureInfo culture, out object value)
        {
            if (StringParser.TryParse(type, valueStr, culture, out value))
            {
                return true;
            }

            // Color serialization is done using the four eight bit components R, G, B and A
            // so we don't have to parse floats, which can have culture-specific settings
            if (type == typeof(Color))
            {
                // The check reads the current culture, while the split below uses the passed-in
                // culture, so the two can differ.
                Assert.That(CultureInfo.CurrentCulture.TextInfo.ListSeparator.Length == 1,
                "TODO: Handle cultures that have a non-1 length list separator");

                // Remove the parentheses
                var strValues = valueStr.Substring(1, valueStr.Length - 2).Split(culture.TextInfo.ListSeparator.ToCharArray());

                if (strValues.Length == 4)
                {
                    // Each channel is a 0..255 byte, converted to a 0..1 float; "(255,128,0,255)"
                    // gives about (1, 0.502, 0, 1). A value out of range or not a number throws
                    // rather than returning false.
                    value = (Color)new Color32(
                        Byte.Parse(strValues[0], culture),
                        Byte.Parse(strValues[1], culture),
                        Byte.Parse(strValues[2], culture),
                        Byte.Parse(strValues[3], culture));
                    return true;
                }
            }

            // Vector3 serialization is done using the three eight bit components X, Y and Z
            // so we don't have to parse floats, which can have culture-specific settings
            if (type == typeof(Vector3))
            {
                Assert.That(CultureInfo.CurrentCulture.TextInfo.ListSeparator.Length == 1,
                "TODO: Handle cultures that have a non-1 length list separator");

                // Remove the parentheses
                var strValues = valueStr.Substring(1, valueStr.Length - 2).Split(culture.TextInfo.ListSeparator.ToCharArray());

                if (strValues.Length == 3)
                {
                    // Components are parsed as bytes, so only whole numbers 0..255 load; negative
                    // or fractional coordinates throw.
                    value = new Vector3(
                        Byte.Parse(strValues[0], culture),
                        Byte.Parse(strValues[1], culture),
                        Byte.Parse(strValues[2], culture));
                    return true;
                }
            }

            // Quaternion serialization is done using either 3 eight bit euler angles
            // or 4 eight bit components X, Y, Z and W
            // This allows us to not have to parse floats, which can have culture-specific settings
            if (type == typeof(Quaternion))
            {
                Assert.That(CultureInfo.CurrentCulture.TextInfo.ListSeparator.Length == 1,
                "TODO: Handle cultures that have a non-1 length list separator");

                // Remove the parentheses
                var strValues = valueStr.Substring(1, valueStr.Length - 2).Split(culture.TextInfo.ListSeparator.ToCharArray());

                if (strValues.Length == 3)
                {
                    // Three values are Euler angles in degrees, each limited to 0..255, so angles
                    // from 256 to 359 cannot be expressed.
                    value = Quaternion.Euler(
                        Byte.Parse(strValues[0], culture),
                        Byte.Parse(strValues[1], culture),
                        Byte.Parse(strValues[2], culture));
                    return true;
                }
                else if (strValues.Length == 4)
                {
                    // Four values are raw components, each limited to whole numbers 0..255, and
                    // are not normalized.
                    value = new Quaternion(
                        Byte.Parse(strValues[0], culture),
                        Byte.Parse(strValues[1], culture),
                        Byte.Parse(strValues[2], culture),
                        Byte.Parse(strValues[3], culture));
                    return true;
                }
            }

            // Reached for unsupported types and for a wrong component count.
            value = null;
            return false;
        }
    }
}
