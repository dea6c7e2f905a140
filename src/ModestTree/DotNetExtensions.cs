using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree
{
    public static class DotNetExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var value in values)
            {
                action(value);
            }
        }

        /// <summary>
        /// Adds each item; for a dictionary the items are key-value pairs, and a key that is
        /// already there throws as Add does.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// The value for the key; the default when the key is missing.
        /// </summary>
        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// Searches a sorted list as List.BinarySearch does: the index of the item, or the bitwise
        /// complement of the index where it would be inserted.
        /// </summary>
        public static int BinarySearch<T>(this IList<T> list, T item)
        {
            var comparer = Comparer<T>.Default;
            var low = 0;
            var high = list.Count - 1;

            while (low <= high)
            {
                var mid = low + (high - low) / 2;
                var order = comparer.Compare(list[mid], item);

                if (order == 0)
                {
                    return mid;
                }

                if (order < 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return ~low;
        }

        /// <summary>
        /// True when the value has at least one of the given flags set.
        /// </summary>
        public static bool HasAnyFlags<T>(this T value, T flags) where T : struct, Enum
        {
            return (ToBits(value) & ToBits(flags)) != 0;
        }

        static ulong ToBits<T>(T value) where T : struct, Enum
        {
            return Type.GetTypeCode(Enum.GetUnderlyingType(typeof(T))) == TypeCode.UInt64
                ? Convert.ToUInt64(value) : unchecked((ulong)Convert.ToInt64(value));
        }

        /// <summary>
        /// The exception's message followed by the messages of its inner exceptions.
        /// </summary>
        /// <summary>
        /// Warns when handlers are still subscribed to the event, e.g. ones left behind on an
        /// object that is going away; the text names the event first.
        /// </summary>
        public static void WarnIfNonEmpty<T>(this Action<T> handlers, string message)
        {
            Assert.Warn(handlers == null, "Found non empty event list for event {0}", message);
        }

        public static string GetFullMessage(this Exception exception)
        {
            var result = new StringBuilder(exception.Message);

            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                result.Append(" ---> ").Append(inner.Message);
            }

            return result.ToString();
        }

        /// <summary>
        /// The time in ISO 8601 round-trip form, e.g. 2020-01-31T12:00:00.0000000Z.
        /// </summary>
        public static string ToIsoString(this DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the stream, telling the progress after each block: the bytes copied so far and
        /// the source's length (null when the source cannot tell it); a null onProgress is told nothing.
        /// </summary>
        public static async Task CopyToAsync(
            this Stream source, Stream destination, Action<long?, long?> onProgress, CancellationToken cancel)
        {
            long? length = source.CanSeek ? source.Length - source.Position : null;
            var buffer = new byte[81920];
            long position = 0;
            int read;

            onProgress?.Invoke(position, length);

            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
            {
                await destination.WriteAsync(buffer, 0, read, cancel);
                position += read;
                onProgress?.Invoke(position, length);
            }
        }
    }
}
