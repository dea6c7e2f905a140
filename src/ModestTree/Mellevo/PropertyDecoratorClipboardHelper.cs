/*
 * Clipboard checks for copying and pasting properties. A type can be copied when the serializer
 * registry has a serializer for it. Pasting is allowed when the clipboard's first line carries a
 * rootType attribute equal to the registry's serialized name for the target type.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class PropertyDecoratorClipboardHelper
    {
        readonly SerializerRegistry _serializerRegistry;

        public PropertyDecoratorClipboardHelper(
            SerializerRegistry serializerRegistry)
        {
            _serializerRegistry = serializerRegistry;
        }

        public bool CanCopyFromType(Type type)
        {
            return _serializerRegistry.TryGetSerializer(type) != null;
        }

        public bool ClipboardHasXmlRootElement(string rootElementName)
        {
            // Only the first clipboard line is checked; for the name Foo it must begin with
            // "<Foo".
            return GetClipboardFirstLine().StartsWith("<" + rootElementName);
        }

        public bool CanPasteToType(Type type)
        {
            // Null or empty clipboard text means there is nothing to paste.
            if (string.IsNullOrEmpty(Clipboard.Text)) 
            {
                return false;            
            }

            var firstLine = GetClipboardFirstLine();

            try
            {
                // If the serialized name is Foo, the first line must contain rootType="Foo"; a
                // lookup that throws counts as not pastable.
                return firstLine.Contains("rootType=\"" + _serializerRegistry.GetSerializedTypeName(type) + "\"");
            }
            catch (Exception)
            {
                return false;
            }
        }

        string GetClipboardFirstLine()
        {
            string clipText = Clipboard.Text;

            // Text is cut at the first CR or LF, so "a\r\nb" gives "a"; text with no line break is
            // returned whole.
            int index = clipText.IndexOfAny(new char[] { '\r', '\n' });

            if (index != -1)
            {
                return clipText.Substring(0, index);
            }

            return clipText;
        }
    }
}
