using System;

namespace ModestTree
{
    public static class StringExtensions
    {
        /// <summary>
        /// string.Format with the string as the format.
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// "null" for a null value, so it can be put into a message.
        /// </summary>
        public static string NullSafeToString(this object value)
        {
            return value == null ? "null" : value.ToString();
        }

        public static bool CaseInsensitiveEquals(this string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CaseInsensitiveEndsWith(this string value, string ending)
        {
            return value.EndsWith(ending, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class MiscExtensions
    {
        /// <summary>
        /// The value in double quotes, for log lines.
        /// </summary>
        public static string Quote(this string value)
        {
            return "\"" + value + "\"";
        }
    }
}
