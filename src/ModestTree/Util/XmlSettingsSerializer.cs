using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ModestTree.Util
{
    /// <summary>
    /// Applies a settings XML file onto an existing settings object. Only fields marked [Field]
    /// are read, each from the element named after the field; the others keep their values. A
    /// field marked MergeContents keeps its object and has the fields inside it applied, while
    /// any other field is replaced by the value in the file. Lists and arrays hold one Item
    /// element per value, dictionaries one Item element per entry with the key in its Key
    /// attribute.
    /// </summary>
    public static class XmlSettingsSerializer
    {
        // Marks a settings class whose fields can be read from the file
        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
        public class TypeAttribute : Attribute
        {
        }

        [AttributeUsage(AttributeTargets.Field)]
        public class FieldAttribute : Attribute
        {
            public bool MergeContents { get; set; }
        }

        const string ItemName = "Item";
        const string KeyName = "Key";

        public static void DeserializeInto(object target, string xml)
        {
            ReadFields(target, XElement.Parse(xml));
        }

        static void ReadFields(object target, XElement element)
        {
            foreach (var field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attribute = field.GetCustomAttribute<FieldAttribute>();
                var child = attribute == null ? null : element.Element(field.Name);

                if (child == null)
                {
                    continue;
                }

                var current = field.GetValue(target);

                if (attribute.MergeContents && current != null)
                {
                    ReadFields(current, child);
                    // A struct is read into a boxed copy, so the copy is stored back
                    field.SetValue(target, current);
                }
                else
                {
                    field.SetValue(target, ReadValue(field.FieldType, child));
                }
            }
        }

        static object ReadValue(Type type, XElement element)
        {
            if (type == typeof(string))
            {
                return element.Value;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, element.Value.Trim());
            }

            if (type.IsPrimitive || type == typeof(decimal))
            {
                return Convert.ChangeType(element.Value.Trim(), type, CultureInfo.InvariantCulture);
            }

            if (type.IsArray)
            {
                var items = element.Elements(ItemName).Select(x => ReadValue(type.GetElementType(), x)).ToList();
                var array = Array.CreateInstance(type.GetElementType(), items.Count);

                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }

                return array;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var args = type.GetGenericArguments();
                var dictionary = (IDictionary)Activator.CreateInstance(type);

                foreach (var item in element.Elements(ItemName))
                {
                    dictionary[ReadValue(args[0], new XElement(KeyName, (string)item.Attribute(KeyName)))] = ReadValue(args[1], item);
                }

                return dictionary;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);

                foreach (var item in element.Elements(ItemName))
                {
                    list.Add(ReadValue(type.GetGenericArguments()[0], item));
                }

                return list;
            }

            if (type.GetCustomAttribute<TypeAttribute>() == null)
            {
                throw new SerializationException("Type '{0}' cannot be read from settings xml".Fmt(type));
            }

            var value = Activator.CreateInstance(type);
            ReadFields(value, element);
            return value;
        }
    }
}
