/*
 * Stateless Unity helpers that read query parameters from the page URL, convert colors to and from
 * hex text, parse parenthesised vector text in a given culture, map file extensions to audio types
 * and choose non-null defaults for types. The hex parser feeds each character through
 * ParseHexChar. The vector parsers split on the culture's list separator and then parse each part
 * with that culture's number format. Bad input throws through Assert.CreateException.
 */
using System;
using UnityEngine;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ModestTree;

namespace ModestTree.Util
{
    public static class UnityHelper
    {
        /// <summary>
        /// Reads the query part of the page URL; with no '?' in it the result is an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, string> GetUrlGetParams()
        {
            Log.Info("Application.absoluteURL: " + Application.absoluteURL);

            // get all Search Parameters
            var splitSet = Application.absoluteURL.Split('?');

            if (splitSet.Length > 1)
            {
                // Only the text between the first and second '?' is parsed, and any '#' fragment
                // stays in the last value.
                return ParseUrlGetParams(splitSet[1]);
            }

            return new Dictionary<string, string>();
        }

        public static Dictionary<string, string> ParseUrlGetParams(string paramList)
        {
            // Splits "a=1&b=2" into pairs and then at '=' into {a: "1", b: "2"}; values are not
            // URL-decoded, and a repeated key makes ToDictionary throw.
            return paramList
                .Split('&')
                .Select((x) => x.Split('='))
                .ToDictionary((x) => x[0], (x) => x[1]);
        }

        public static string ColorToHex(Color32 color)
        {
            // Each Color32 byte becomes two uppercase hex digits, so (255, 128, 0) gives "FF8000";
            // alpha is left out.
            return color.r.ToString("X2") +
                   color.g.ToString("X2") + 
                   color.b.ToString("X2");
        }

        public static string ColorWithAlphaToHex(Color32 color)
        {
            return color.r.ToString("X2") +
                   color.g.ToString("X2") + 
                   color.b.ToString("X2") + 
                   color.a.ToString("X2");
        }

        public static Color HexToColor(string hex)
        {
            // Accepts an optional '#' or '0x' prefix followed by 3, 4, 6 or 8 hex digits in either
            // case.
            int start = 0;

            // Handle '#' and '0x' prefixes
            if (hex[0] == '#')
            {
                start = 1;
            }
            else if (hex[0] == '0' && hex[1] == 'x')
            {
                start = 2;
            }

            Color color = new Color();

            // Two cases:
            // RGB : (ex. B40)
            // RGBA : (ex. B408)
            // Each compenent is expanded.  ex. B40 -> BB 44 00
            // In the 8-char case, we don't have to expand since the alpha is never expanded
            if (hex.Length - start == 3 || hex.Length - start == 4)
            {
                // Each short digit is doubled, so "B40" gives r = (16*11 + 11)/255 = 187/255, g =
                // 68/255 and b = 0.
                color.r = (16 * ParseHexChar(hex[start + 0]) + ParseHexChar(hex[start + 0])) / 255f;
                color.g = (16 * ParseHexChar(hex[start + 1]) + ParseHexChar(hex[start + 1])) / 255f;
                color.b = (16 * ParseHexChar(hex[start + 2]) + ParseHexChar(hex[start + 2])) / 255f;

                // Without a fourth digit, alpha is 16*15 + 15 = 255, so the color is opaque.
                if (hex.Length - start == 4)
                {
                    color.a = (16 * ParseHexChar(hex[start + 3]) + ParseHexChar(hex[start + 3])) / 255f;
                }
                else
                {
                    // Pad the remaining FF so it's a valid color
                    color.a = (16 * ParseHexChar('F') + ParseHexChar('F')) / 255f;
                }

                return color;
            }

            // Two cases:
            // RGB : (ex. B40FF0)
            // RGBA : (ex. B40FF080)
            if (hex.Length - start == 6 || hex.Length - start == 8)
            {
                // Pairs of digits form bytes, so "#FF8000" with start 1 gives r = 255/255 = 1, g =
                // 128/255, b = 0 and opaque alpha.
                color.r = (16 * ParseHexChar(hex[start + 0]) + ParseHexChar(hex[start + 1])) / 255f;
                color.g = (16 * ParseHexChar(hex[start + 2]) + ParseHexChar(hex[start + 3])) / 255f;
                color.b = (16 * ParseHexChar(hex[start + 4]) + ParseHexChar(hex[start + 5])) / 255f;

                if (hex.Length - start == 8)
                {
                    color.a = (16 * ParseHexChar(hex[start + 6]) + ParseHexChar(hex[start + 7])) / 255f;
                }
                else
                {
                    // Pad the remaining FF so it's a valid color
                    color.a = (16 * ParseHexChar('F') + ParseHexChar('F')) / 255f;
                }

                return color;
            }

            // Any other digit count after the prefix, such as 5 or 7, ends here.
            throw Assert.CreateException("String '{0}' is not a valid hex color!", hex);
        }

        static int ParseHexChar(char ch)
        {
            // Maps 0-9 and a-f in either case to 0 through 15 and throws for anything else,
            // including a '#' left among the digits.
            switch (ch)
            {
                case '0':
                    return 0;
                case '1':
                    return 1;
                case '2':
                    return 2;
                case '3':
                    return 3;
                case '4':
                    return 4;
                case '5':
                    return 5;
                case '6':
                    return 6;
                case '7':
                    return 7;
                case '8':
                    return 8;
                case '9':
                    return 9;
                case 'a':
                case 'A':
                    return 10;
                case 'b':
                case 'B':
                    return 11;
                case 'c':
                case 'C':
                    return 12;
                case 'd':
                case 'D':
                    return 13;
                case 'e':
                case 'E':
                    return 14;
                case 'f':
                case 'F':
                    return 15;
                default:
                    throw Assert.CreateException("Char '{0}' is not a hex character!", ch);
            }
        }

        public static Vector3 StringToVector3(string text)
        {
            // Parses with the current culture, so the same text can fail or give other numbers on
            // machines with another list separator or decimal mark.
            return StringToVector3(text, System.Globalization.CultureInfo.CurrentCulture);
        }

        public static Vector3 StringToVector3(this string text, System.Globalization.CultureInfo culture)
        {
            // Remove the parentheses
            string[] strValues = text.Substring(1, text.Length - 2).Split(
                culture.TextInfo.ListSeparator.ToArray());;
            // Drops the first and last characters, taken to be parentheses, then splits on any
            // character of the culture's list separator; "(1,2,3)" under a culture whose separator
            // is ',' gives "1", "2" and "3", and any other part count fails this assertion.
            Assert.That(strValues.Length == 3);

            float x;

            // NumberStyles.Float accepts a sign, a decimal mark, an exponent and surrounding
            // whitespace, so " 1.5e2" reads as 150 where '.' is the decimal mark.
            if (!float.TryParse(
                strValues[0], NumberStyles.Float, culture.NumberFormat, out x))
            {
                throw Assert.CreateException(
                    "X component of '{0}' malformed", text);
            }

            float y;

            if (!float.TryParse(
                strValues[1], NumberStyles.Float, culture.NumberFormat, out y))
            {
                throw Assert.CreateException(
                    "Y component of '{0}' malformed", text);
            }

            float z;

            if (!float.TryParse(
                strValues[2], NumberStyles.Float, culture.NumberFormat, out z))
            {
                throw Assert.CreateException(
                    "Z component of '{0}' malformed", text);
            }

            return new Vector3(x, y, z);
        }

        public static Vector2 StringToVector2(string text)
        {
            return StringToVector2(text, System.Globalization.CultureInfo.CurrentCulture);
        }

        public static Vector2 StringToVector2(
            this string text, System.Globalization.CultureInfo culture)
        {
            // Remove the parentheses
            string[] strValues = text.Substring(1, text.Length - 2).Split(
                culture.TextInfo.ListSeparator.ToArray());
            // Strips and splits the same way as StringToVector3, but exactly two parts are
            // required, as in "(4,5)".
            Assert.That(strValues.Length == 2);

            float x;

            if (!float.TryParse(
                strValues[0], NumberStyles.Float, culture.NumberFormat, out x))
            {
                throw Assert.CreateException(
                    "X component of '{0}' malformed", text);
            }

            float y;

            if (!float.TryParse(
                strValues[1], NumberStyles.Float, culture.NumberFormat, out y))
            {
                throw Assert.CreateException(
                    "Y component of '{0}' malformed", text);
            }

            return new Vector2(x, y);
        }

        public static AudioType GetAudioTypeForPath(string path)
        {
            // The extension keeps its leading dot and is matched exactly, so ".MP3" or a path with
            // no extension throws.
            var extension = Path.GetExtension(path);

            switch (extension)
            {
                case ".mp3":
                    return AudioType.MPEG;
                case ".ogg":
                    return AudioType.OGGVORBIS;
                case ".wav":
                    return AudioType.WAV;
                case ".aif":
                case ".aiff":
                    return AudioType.AIFF;
                case ".mod":
                    return AudioType.MOD;
                case ".it":
                    return AudioType.IT;
                case ".s3m":
                    return AudioType.S3M;
                case ".xm":
                    return AudioType.XM;
                default:
                    throw Assert.CreateException(
                        "Could not find audio type for file with extension '{0}'", extension);
            }
        }

        /// <summary>
        /// Gives non-null or more useful defaults for a few types: "" for string, the identity
        /// rotation, a new empty List or Dictionary, and opaque black Color or Color32; other types
        /// fall back to GetDefaultValue.
        /// </summary>
        public static object GetSmartDefaultValue(Type type)
        {
            if (type == typeof(string))
            {
                return "";
            }

            if (type == typeof(Quaternion))
            {
                return Quaternion.identity;
            }

            // Only closed List<> and Dictionary<,> types get a fresh instance; other generic
            // types, such as HashSet<int>, reach the fallback.
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();

                if (def == typeof(List<>) || def == typeof(Dictionary<,>))
                {
                    return Activator.CreateInstance(type);
                }
            }
            else
            {
                if (type == typeof(Color))
                {
                    return new Color(0, 0, 0, 1);
                }

                if (type == typeof(Color32))
                {
                    return new Color32(0, 0, 0, 255);
                }
            }

            return type.GetDefaultValue();
        }
    }
}
