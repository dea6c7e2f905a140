/*
 * Holds the attribute and element names that readers and writers share. It also converts primitive
 * values to and from culture-independent text, maps types to the names stored in the data, and
 * finds the item type of collections stored as item lists. Formatting and parsing are paired case
 * by case, so a value written here reads back as the same value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModestTree.Util.Serialization
{
    /// <summary>
    /// What the readers and writers share: the primitive values stored as text, the names of
    /// types in the stream, and the collections without a serializer of their own (arrays and other collections).
    /// Registered names come first; the built-in types have short names, and any other type
    /// is named by its assembly-qualified name.
    /// </summary>
    static class SerializationValues
    {
        public const string NullAttribute = "null";
        public const string TypeAttribute = "type";
        public const string IdAttribute = "id";
        public const string RefAttribute = "ref";
        public const string ItemName = "Item";
        public const string BacklinksName = "Backlinks";
        /// <summary>
        /// Marks a name that is an assembly-qualified type name; no built-in name starts with it,
        /// so the two kinds of name cannot collide.
        /// </summary>
        public const string OtherTypePrefix = "clr:";

        static readonly Dictionary<Type, string> _builtInNames = new Dictionary<Type, string>
        {
            { typeof(string), "string" },
            { typeof(bool), "bool" },
            { typeof(byte), "byte" },
            { typeof(sbyte), "sbyte" },
            { typeof(short), "short" },
            { typeof(ushort), "ushort" },
            { typeof(int), "int" },
            { typeof(uint), "uint" },
            { typeof(long), "long" },
            { typeof(ulong), "ulong" },
            { typeof(float), "float" },
            { typeof(double), "double" },
            { typeof(decimal), "decimal" },
            { typeof(char), "char" },
            { typeof(Guid), "Guid" },
            { typeof(DateTime), "DateTime" },
            { typeof(TimeSpan), "TimeSpan" },
            { typeof(DateTimeOffset), "DateTimeOffset" },
            { typeof(byte[]), "byte[]" },
            { typeof(Type), "Type" },
        };

        /// <summary>
        /// The reverse table; every built-in name is distinct, so the inversion loses nothing.
        /// </summary>
        static readonly Dictionary<string, Type> _builtInTypes = _builtInNames.ToDictionary(x => x.Value, x => x.Key);

        public static bool IsPrimitive(Type type)
        {
            // Any Type subclass counts, because the runtime's Type objects belong to a derived
            // class and so never match typeof(Type) in the table.
            return type.IsEnum || _builtInNames.ContainsKey(type) || typeof(Type).IsAssignableFrom(type);
        }

        public static string GetTypeName(SerializerRegistry registry, Type type)
        {
            var registered = registry.TryGetSerializedTypeName(type);

            if (registered != null)
            {
                return registered;
            }

            // For the same reason, a runtime Type's own class is mapped to the built-in Type name.
            if (typeof(Type).IsAssignableFrom(type))
            {
                return _builtInNames[typeof(Type)];
            }

            string name;

            if (_builtInNames.TryGetValue(type, out name))
            {
                return name;
            }

            // For example, an unregistered List<int> becomes the prefix followed by its full
            // assembly-qualified name, which ties the data to that assembly's identity.
            return OtherTypePrefix + type.AssemblyQualifiedName;
        }

        public static Type GetTypeFromName(SerializerRegistry registry, string name)
        {
            var registered = registry.TryGetTypeFromName(name);

            if (registered != null)
            {
                return registered;
            }

            Type type;

            if (_builtInTypes.TryGetValue(name, out type))
            {
                return type;
            }

            if (name.StartsWith(OtherTypePrefix))
            {
                // throwOnError is false, so an unknown type falls through to the error below
                // instead of raising an exception of its own.
                type = Type.GetType(name.Substring(OtherTypePrefix.Length), false);

                if (type != null)
                {
                    return type;
                }
            }

            throw new SerializationException("Unknown type name '{0}' in serialized data".Fmt(name));
        }

        public static string FormatPrimitive(SerializerRegistry registry, object value)
        {
            var type = value.GetType();

            if (value is string)
            {
                return (string)value;
            }

            if (value is Type)
            {
                return GetTypeName(registry, (Type)value);
            }

            if (value is byte[])
            {
                return Convert.ToBase64String((byte[])value);
            }

            if (type.IsEnum)
            {
                // Enums are written as member names, so data survives renumbering; a flags
                // combination gives comma-separated names, which Enum.Parse accepts.
                return value.ToString();
            }

            if (value is float)
            {
                // "R" with the invariant culture gives text that parses back to the same value,
                // with a dot as the separator in every locale.
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }

            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }

            if (value is DateTime)
            {
                // "o" is the round-trip form and keeps the Kind, which ParsePrimitive restores
                // with RoundtripKind.
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is TimeSpan)
            {
                // "c" is the constant form, the only form ParsePrimitive accepts for TimeSpan.
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            }

            if (value is bool)
            {
                // Always lower case; reading goes through Convert.ChangeType, whose bool parsing
                // ignores case.
                return (bool)value ? "true" : "false";
            }

            // Numbers, char, decimal and Guid end up here; a Guid takes its default hyphenated
            // form, which Guid.Parse reads back.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ParsePrimitive(SerializerRegistry registry, Type type, string text)
        {
            try
            {
                if (type == typeof(string))
                {
                    return text;
                }

                if (typeof(Type).IsAssignableFrom(type))
                {
                    return GetTypeFromName(registry, text);
                }

                if (type == typeof(byte[]))
                {
                    return Convert.FromBase64String(text);
                }

                if (type.IsEnum)
                {
                    // Case-sensitive, so a renamed member fails to read and is reported as a
                    // SerializationException below.
                    return Enum.Parse(type, text);
                }

                if (type == typeof(Guid))
                {
                    return Guid.Parse(text);
                }

                if (type == typeof(DateTime))
                {
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }

                if (type == typeof(DateTimeOffset))
                {
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }

                if (type == typeof(TimeSpan))
                {
                    return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
                }

                // Covers the rest of the built-in table, that is numbers, char and bool; for char
                // the text must be exactly one character.
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (SerializationException)
            {
                // Errors already of this kind, such as an unknown type name, pass through
                // unwrapped.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes one error that names the text and the target type,
                // with the original exception kept as the inner exception.
                throw new SerializationException("Cannot read '{0}' as {1}".Fmt(text, type), e);
            }
        }

        public static Type TryGetGenericInterface(Type type, Type openInterface)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == openInterface)
            {
                return type;
            }

            // Otherwise returns the first matching interface in GetInterfaces order: List<int>
            // with ICollection<> gives ICollection<int>.
            return type.GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == openInterface);
        }

        // The item type of a collection that is stored as a list of items, or null
        public static Type TryGetItemType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }

            // Dictionaries qualify as well: Dictionary<string, int> yields KeyValuePair<string,
            // int> items.
            var collection = TryGetGenericInterface(type, typeof(ICollection<>));

            if (collection != null)
            {
                return collection.GetGenericArguments()[0];
            }

            // Non-generic lists report object as their item type, so each item is read with object
            // as its declared type.
            if (typeof(IList).IsAssignableFrom(type))
            {
                return typeof(object);
            }

            return null;
        }
    }
}
