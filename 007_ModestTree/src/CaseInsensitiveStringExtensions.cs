using System;

namespace ModestTree
{
    public static class CaseInsensitiveStringExtensions
    {
        /// <summary>
        /// True when value stands anywhere in str, ignoring case.
        /// </summary>
        public static bool CaseInsensitiveContains(this string str, string value)
        {
            return str.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
