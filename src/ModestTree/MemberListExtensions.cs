using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ModestTree
{
    public static class MemberListExtensions
    {
        /// <summary>
        /// Every instance field, public or not, of the type and its bases, the type's own first.
        /// </summary>
        public static IEnumerable<FieldInfo> GetAllInstanceFields(this Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var field in current.GetFields(flags))
                {
                    yield return field;
                }
            }
        }

        /// <summary>
        /// The instance properties of the type and its bases, one per name: a property that a
        /// subclass declares again hides the base's.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetUniqueAllInstanceProperties(this Type type)
        {
            var names = new HashSet<string>();
            return type.GetAllInstanceProperties().Where(property => names.Add(property.Name));
        }

        /// <summary>
        /// Throws the exception again with its original stack trace.
        /// </summary>
        public static void Rethrow(this Exception exception)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        /// <summary>
        /// The string formatted with the arguments; a string that is no valid format comes back as
        /// it is, so a message with stray braces is still shown.
        /// </summary>
        public static string SafeFormat(this string format, params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }

        /// <summary>
        /// Removes the one item that matches; asserts that exactly one does.
        /// </summary>
        public static void RemoveWhereSingle<T>(this List<T> list, Func<T, bool> predicate)
        {
            var index = list.FindIndex(item => predicate(item));
            Assert.That(index >= 0 && list.FindIndex(index + 1, item => predicate(item)) < 0,
                "Expected exactly one matching item");
            list.RemoveAt(index);
        }
    }
}
