/*
 * Writes an XML element tree as a compact binary stream and reads it back. The stream holds a
 * fixed marker integer, then each element depth first. The reader must take values in exactly the
 * order they were written, because nothing in the stream marks what the next value is. Strings use
 * BinaryWriter's length-prefixed UTF-8 form.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ModestTree.Util.Serialization
{
    /// <summary>
    /// The binary form of a serialized document: the same element tree as the XML form, each
    /// element as its name, its attributes, its text and its children.
    /// </summary>
    static class SerializationBinaryFormat
    {
        const int Magic = 0x4253544D; // "MTSB"

        public static void Write(XElement root, Stream stream)
        {
            // leaveOpen is true, so the caller keeps ownership of the stream and can go on using
            // it.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                WriteElement(writer, root);
            }
        }

        static void WriteElement(BinaryWriter writer, XElement element)
        {
            // Only local names are stored, so namespaced names come back without their namespace.
            writer.Write(element.Name.LocalName);

            var attributes = element.Attributes().ToList();
            writer.Write(attributes.Count);

            foreach (var attribute in attributes)
            {
                writer.Write(attribute.Name.LocalName);
                writer.Write(attribute.Value);
            }

            var children = element.Elements().ToList();
            writer.Write(children.Count);

            // Only leaf elements store text, because a parent's Value is the joined text of all
            // its descendants, which the children already carry.
            if (children.Count == 0)
            {
                writer.Write(element.Value);
            }

            foreach (var child in children)
            {
                WriteElement(writer, child);
            }
        }

        public static XElement Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // The marker is checked first, so a stream in another format fails with a clear
                // error instead of being read as wrong lengths.
                if (reader.ReadInt32() != Magic)
                {
                    throw new SerializationException("Not a serialized binary document");
                }

                return ReadElement(reader);
            }
        }

        static XElement ReadElement(BinaryReader reader)
        {
            var element = new XElement(reader.ReadString());
            var attributeCount = reader.ReadInt32();

            for (int i = 0; i < attributeCount; i++)
            {
                element.SetAttributeValue(reader.ReadString(), reader.ReadString());
            }

            var childCount = reader.ReadInt32();

            // Mirrors the write order: text is present only when the child count is zero.
            if (childCount == 0)
            {
                element.Value = reader.ReadString();
            }

            for (int i = 0; i < childCount; i++)
            {
                element.Add(ReadElement(reader));
            }

            return element;
        }
    }
}
