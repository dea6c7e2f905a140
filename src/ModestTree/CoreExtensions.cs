using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ModestTree
{
    /// <summary>
    /// Small extensions the rest of the program calls on coroutines, strings, dates and collections.
    /// </summary>
    public static class CoreExtensions
    {
        /// <summary>
        /// Steps the coroutine once; false once it has ended, and Current then holds its last value.
        /// </summary>
        public static bool Pump(this IEnumerator enumerator)
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// The object's public fields and properties as "Type { Name = value, ... }", for messages.
        /// </summary>
        public static string ToStringReflection(this object obj)
        {
            if (obj == null)
            {
                return "null";
            }

            var type = obj.GetType();
            var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(f => f.Name + " = " + f.GetValue(obj))
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .Select(p => p.Name + " = " + p.GetValue(obj, null)));

            return type.Name + " { " + string.Join(", ", members) + " }";
        }

        public static IEnumerable<T> Except<T>(this IEnumerable<T> list, T item)
        {
            return list.Where(x => !EqualityComparer<T>.Default.Equals(x, item));
        }

        public static bool CaseInsensitiveStartsWith(this string str, string value)
        {
            return str.StartsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetUnixEpoch(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Takes the value out of the dictionary; the key must be there.
        /// </summary>
        public static TValue GetValueAndRemove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            var value = dictionary[key];
            dictionary.Remove(key);
            return value;
        }

        /// <summary>
        /// True when the key is there and its value is a T; value is then that T, else the default.
        /// </summary>
        public static bool TryGetValue<TKey, T>(this IDictionary<TKey, object> dictionary, TKey key, out T value)
        {
            if (dictionary.TryGetValue(key, out var found) && found is T typed)
            {
                value = typed;
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
