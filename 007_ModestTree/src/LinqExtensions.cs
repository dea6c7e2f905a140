using System.Collections.Generic;
using System.Linq;

namespace ModestTree
{
    public static class LinqExtensions
    {
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        public static bool IsEmpty<T>(this IEnumerable<T> values)
        {
            return !values.Any();
        }
    }
}
