using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ModestTree
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True when the type derives from or implements the other type and is not that type.
        /// </summary>
        public static bool DerivesFrom<T>(this Type type)
        {
            return DerivesFrom(type, typeof(T));
        }

        public static bool DerivesFrom(this Type type, Type parentType)
        {
            return type != parentType && parentType.IsAssignableFrom(type);
        }

        public static bool DerivesFromOrEqual<T>(this Type type)
        {
            return DerivesFromOrEqual(type, typeof(T));
        }

        public static bool DerivesFromOrEqual(this Type type, Type parentType)
        {
            return type == parentType || parentType.IsAssignableFrom(type);
        }

        /// <summary>
        /// What an unset field of the type holds: null, or the zeroed value type.
        /// </summary>
        public static object GetDefaultValue(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// The name as written in code, e.g. "List&lt;String&gt;" rather than "List`1".
        /// </summary>
        public static string PrettyName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var name = type.Name;
            var tick = name.IndexOf('`');

            if (tick >= 0)
            {
                name = name.Substring(0, tick);
            }

            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(PrettyName)) + ">";
        }

        public static bool IsPrimitive(this Type type)
        {
            return type.IsPrimitive;
        }

        public static bool IsEnum(this Type type)
        {
            return type.IsEnum;
        }

        public static Type[] GenericArguments(this Type type)
        {
            return type.GetGenericArguments();
        }

        public static bool IsAbstract(this Type type)
        {
            return type.IsAbstract;
        }

        /// <summary>
        /// The type a field holds or a property gives.
        /// </summary>
        public static Type GetUnderlyingType(this MemberInfo member)
        {
            return OfFieldOrProperty(member, field => field.FieldType, property => property.PropertyType);
        }

        /// <summary>
        /// Sets the field or property on the instance given first.
        /// </summary>
        public static Action<object, object> GetSetterDelegate(this MemberInfo member)
        {
            return OfFieldOrProperty<Action<object, object>>(
                member, field => field.SetValue, property => (instance, value) => property.SetValue(instance, value, null));
        }

        /// <summary>
        /// Reads the field or property of the instance given.
        /// </summary>
        public static Func<object, object> GetGetterDelegate(this MemberInfo member)
        {
            return OfFieldOrProperty<Func<object, object>>(
                member, field => field.GetValue, property => instance => property.GetValue(instance, null));
        }

        static T OfFieldOrProperty<T>(MemberInfo member, Func<FieldInfo, T> ofField, Func<PropertyInfo, T> ofProperty)
        {
            switch (member)
            {
                case FieldInfo field:
                    return ofField(field);
                case PropertyInfo property:
                    return ofProperty(property);
                default:
                    throw new ArgumentException("Expected a field or property, found " + member.MemberType);
            }
        }

        /// <summary>
        /// Every attribute on the member (a type, field, property or method), inherited ones included.
        /// </summary>
        public static IEnumerable<Attribute> AllAttributes(this MemberInfo member)
        {
            return member.GetCustomAttributes(true).Cast<Attribute>();
        }

        public static IEnumerable<T> AllAttributes<T>(this MemberInfo member) where T : Attribute
        {
            return member.AllAttributes().OfType<T>();
        }

        /// <summary>
        /// The instance properties of the type and its base types, public or not, each once.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetAllInstanceProperties(this Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var property in current.GetProperties(flags))
                {
                    yield return property;
                }
            }
        }

        /// <summary>
        /// The type itself, then its base types up the chain, then every interface it implements.
        /// </summary>
        public static IEnumerable<Type> GetParentTypesAndInterfacesAndSelf(this Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }

            foreach (var iface in type.GetInterfaces())
            {
                yield return iface;
            }
        }
    }
}
