/*
 * Parses text into a value of a type chosen at run time. TryParse<T> forwards to the Type
 * overload, which unwraps nullables, then tries string, enum, Guid, bool and numeric primitives in
 * turn, and reports false for any other type. StringUtil.PrettifyId, in the same file, turns
 * identifiers into spaced display words.
 */
using System;
using System.Globalization;
using System.Text;

namespace ModestTree.Util
{
    /// <summary>
    /// Reads plain values from text: strings, enums (by name, any case), Guids, booleans and
    /// numbers in the given culture, and nullables of these.
    /// </summary>
    public static class StringParser
    {
        public static bool TryParse<T>(string valueStr, CultureInfo culture, out T value)
        {
            if (TryParse(typeof(T), valueStr, culture, out var result))
            {
                // For a nullable T with empty input, the result is null, which casts to a null T.
                value = (T)result;
                return true;
            }

            value = default(T);
            return false;
        }

        public static bool TryParse(Type type, string valueStr, CultureInfo culture, out object value)
        {
            value = null;

            var underlying = Nullable.GetUnderlyingType(type);

            if (underlying != null)
            {
                // A null or empty string counts as a valid null for a nullable type, so true is
                // returned with value null.
                if (string.IsNullOrEmpty(valueStr))
                {
                    return true;
                }

                type = underlying;
            }

            if (type == typeof(string))
            {
                // Strings are taken as they are, untrimmed, and even a null string succeeds.
                value = valueStr;
                return true;
            }

            if (valueStr == null)
            {
                return false;
            }

            if (type.IsEnum)
            {
                // Ignores case. Enum.TryParse also accepts a numeric string such as "2".
                return Enum.TryParse(type, valueStr.Trim(), true, out value);
            }

            if (type == typeof(Guid))
            {
                if (Guid.TryParse(valueStr, out var guid))
                {
                    value = guid;
                    return true;
                }

                return false;
            }

            if (type == typeof(bool))
            {
                if (bool.TryParse(valueStr.Trim(), out var flag))
                {
                    value = flag;
                    return true;
                }

                return false;
            }

            if (type.IsPrimitive || type == typeof(decimal))
            {
                try
                {
                    // The culture sets the number format: under a culture with a decimal comma,
                    // "1,5" becomes 1.5 for a float. Out-of-range input such as "300" for a byte
                    // raises OverflowException and gives false.
                    value = Convert.ChangeType(valueStr.Trim(), type, culture);
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            return false;
        }
    }

}

namespace ModestTree
{
    public static class StringUtil
    {
        /// <summary>
        /// A field or type name as words: "_maxItemCount" gives "Max Item Count".
        /// </summary>
        public static string PrettifyId(this string id)
        {
            // Only leading underscores are dropped; inner ones become spaces, so "max_value" gives
            // "Max value". An empty or all-underscore id gives an empty string, and a null id
            // throws NullReferenceException here.
            var trimmed = id.TrimStart('_');
            var builder = new StringBuilder();

            for (int i = 0; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];

                if (i == 0)
                {
                    builder.Append(char.ToUpperInvariant(ch));
                    continue;
                }

                // A new word starts at a capital after a lower-case letter or digit, or at the
                // last capital of a run followed by a lower-case letter ("XMLFile" -> "XML File").
                var previous = trimmed[i - 1];
                // A digit also ends a word, so "item2Count" gives "Item2 Count".
                var startsWord = char.IsUpper(ch)
                    && (char.IsLower(previous) || char.IsDigit(previous)
                        || (char.IsUpper(previous) && i + 1 < trimmed.Length && char.IsLower(trimmed[i + 1])));

                if (ch == '_')
                {
                    builder.Append(' ');
                    continue;
                }

                if (startsWord && builder[builder.Length - 1] != ' ')
                {
                    builder.Append(' ');
                }

                builder.Append(ch);
            }

            return builder.ToString();
        }
    }
}
