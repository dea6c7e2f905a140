using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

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

        public static bool CaseInsensitiveContains(this string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Equal for strings that differ only in case, as CaseInsensitiveEquals needs.
        /// </summary>
        public static int CaseInsensitiveGetHashCode(this string value)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(value);
        }

        public static bool CaseInsensitiveEndsWith(this string value, string ending)
        {
            return value.EndsWith(ending, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The string without the suffix when it ends with it; otherwise the string as it is.
        /// </summary>
        public static string RemoveFromEnd(this string value, string suffix)
        {
            return RemoveFromEnd(value, suffix, StringComparison.Ordinal);
        }

        public static string RemoveFromEnd(this string value, string suffix, StringComparison comparison)
        {
            return value.EndsWith(suffix, comparison) ? value.Substring(0, value.Length - suffix.Length) : value;
        }

        /// <summary>
        /// Puts the text in front of what the builder holds.
        /// </summary>
        public static StringBuilder Prepend(this StringBuilder builder, string value)
        {
            return builder.Insert(0, value);
        }

        /// <summary>
        /// The number as text that does not depend on the current culture (for headers and ids).
        /// </summary>
        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class MiscExtensions
    {
        /// <summary>
        /// The value cast to the type; throws when it is not of that type.
        /// </summary>
        public static T As<T>(this object value)
        {
            return (T)value;
        }

        /// <summary>
        /// The value in double quotes, for log lines.
        /// </summary>
        public static string Quote(this string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Removes an item that must be there.
        /// </summary>
        public static void RemoveWithConfirm<T>(this ICollection<T> collection, T item)
        {
            var removed = collection.Remove(item);
            Assert.That(removed, "Tried to remove an item that is not in the collection");
        }

        public static void RemoveWithConfirm<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            var removed = dictionary.Remove(key);
            Assert.That(removed, "Tried to remove key '{0}' that is not in the dictionary", key);
        }

        /// <summary>
        /// Adds an item that must not be there yet.
        /// </summary>
        public static void AddWithConfirm<T>(this ICollection<T> collection, T item)
        {
            Assert.That(!collection.Contains(item), "Tried to add an item that is already in the collection");
            collection.Add(item);
        }

        /// <summary>
        /// Takes the value out of the dictionary; the default when the key is missing.
        /// </summary>
        public static TValue TryGetValueAndRemove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary.TryGetValue(key, out var value))
            {
                dictionary.Remove(key);
                return value;
            }

            return default(TValue);
        }
    }
}
