using System;
using System.Collections.Generic;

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

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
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
