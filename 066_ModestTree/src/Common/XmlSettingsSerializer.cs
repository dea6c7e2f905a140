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
    /// Applies an XML settings file over an existing settings object. Each child element names a
    /// field marked [Field]; a field marked MergeContents keeps its object and takes the element's
    /// children into it, any other field is replaced by the element's value. Fields without the
    /// attribute and elements that name no such field are left as they are.
    /// </summary>
    public static class XmlSettingsSerializer
    {
        [AttributeUsage(AttributeTargets.Class)]
        public class TypeAttribute : Attribute
        {
        }

        [AttributeUsage(AttributeTargets.Field)]
        public class FieldAttribute : Attribute
        {
            public bool MergeContents { get; set; }
        }

        public static void DeserializeInto(object target, string xml)
        {
            DeserializeInto(target, XDocument.Parse(xml).Root);
        }

        static void DeserializeInto(object target, XElement element)
        {
            foreach (var child in element.Elements())
            {
                var field = target.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                var attribute = field?.GetCustomAttribute<FieldAttribute>();

                if (attribute == null)
                {
                    continue;
                }

                var current = field.GetValue(target);

                if (attribute.MergeContents && current != null)
                {
                    DeserializeInto(current, child);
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
                return Enum.Parse(type, element.Value.Trim(), true);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(element.Value.Trim(), type, CultureInfo.InvariantCulture);
            }

            if (type.IsArray)
            {
                var items = element.Elements().Select(x => ReadValue(type.GetElementType(), x)).ToList();
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }
                return array;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in element.Elements())
                {
                    list.Add(ReadValue(type.GetGenericArguments()[0], item));
                }
                return list;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // Each entry is an element named by its key, holding the value.
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                var args = type.GetGenericArguments();
                foreach (var item in element.Elements())
                {
                    dictionary[Convert.ChangeType(item.Name.LocalName, args[0], CultureInfo.InvariantCulture)] = ReadValue(args[1], item);
                }
                return dictionary;
            }

            var value = Activator.CreateInstance(type);
            DeserializeInto(value, element);
            return value;
        }
    }
}
