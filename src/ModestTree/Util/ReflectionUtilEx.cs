/*
 * Enumerates a type's fields and plain readable properties as wrappers. Each wrapper reports a
 * name and a type and reads a value the same way for both kinds of member, so callers can walk all
 * members of an object in one loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ModestTree.Util
{
    public static class ReflectionUtilEx
    {
        /// <summary>
        /// A field or a property, read the same way.
        /// </summary>
        public class FieldOrProperty
        {
            /// <summary>
            /// Exactly one of these is set, by whichever constructor ran; every member checks
            /// _field first.
            /// </summary>
            readonly FieldInfo _field;
            readonly PropertyInfo _property;

            public FieldOrProperty(FieldInfo field)
            {
                _field = field;
            }

            public FieldOrProperty(PropertyInfo property)
            {
                _property = property;
            }

            public string MemberName
            {
                get { return _field != null ? _field.Name : _property.Name; }
            }

            public Type MemberType
            {
                get { return _field != null ? _field.FieldType : _property.PropertyType; }
            }

            /// <summary>
            /// For a static member the instance is ignored and may be null.
            /// </summary>
            public object GetValue(object instance)
            {
                return _field != null ? _field.GetValue(instance) : _property.GetValue(instance);
            }
        }

        /// <summary>
        /// The type's fields, then its readable properties that take no index, as the flags select them.
        /// </summary>
        public static IEnumerable<FieldOrProperty> GetFieldsAndProperties(this Type type, BindingFlags flags)
        {
            // The flags must include Instance or Static as well as Public or NonPublic, or
            // reflection returns nothing. Items are produced lazily as the caller enumerates.
            foreach (var field in type.GetFields(flags))
            {
                yield return new FieldOrProperty(field);
            }

            foreach (var property in type.GetProperties(flags))
            {
                // Indexers are skipped because GetValue with no index arguments throws for them;
                // write-only properties have nothing to read.
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    yield return new FieldOrProperty(property);
                }
            }
        }
    }
}
