using System;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Util
{
    public static class EnumHelper
    {
        public static IEnumerable<T> Iterate<T>()
            where T : struct, Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// True when every flag set in flags is also set in value.
        /// </summary>
        public static bool HasAllFlags<T>(T value, T flags)
            where T : struct, Enum
        {
            var flagBits = Convert.ToInt64(flags);
            return (Convert.ToInt64(value) & flagBits) == flagBits;
        }

        /// <summary>
        /// True when both enums have the same members with the same values, so one can be cast to
        /// the other.
        /// </summary>
        public static bool AreEnumsEquivalent(Type first, Type second)
        {
            var firstNames = Enum.GetNames(first);

            if (firstNames.Length != Enum.GetNames(second).Length)
            {
                return false;
            }

            return firstNames.All(name => Enum.IsDefined(second, name)
                && Convert.ToInt64(Enum.Parse(first, name)) == Convert.ToInt64(Enum.Parse(second, name)));
        }

        public static bool TryParse(Type enumType, string text, out object value)
        {
            return Enum.TryParse(enumType, text, true, out value);
        }
    }
}
