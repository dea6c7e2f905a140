using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using ModestTree.Util.Serialization;

namespace ModestTree.Util
{
    public class DeserializeFailedEventArgs : EventArgs
    {
        public DeserializeFailedEventArgs(string id, Exception exception)
        {
            Id = id;
            Exception = exception;
        }

        // The name the caller gave the document (e.g. where it came from), or null
        public string Id { get; private set; }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// Turns values into XML or binary documents and back through the serializers registered in
    /// the container. Both forms hold the same tree: the root named by the caller, carrying the
    /// serialized name of the root type and the serialization version, and one element per
    /// written name below it. A document that cannot be read raises DeserializeFailed and throws.
    /// </summary>
    public class SerializationManager
    {
        readonly SerializerRegistry _registry;

        public SerializationManager(SerializerRegistry registry)
        {
            _registry = registry;
        }

        public event EventHandler<DeserializeFailedEventArgs> DeserializeFailed;

        public XElement SerializeToXml(string rootName, object value, Type rootType = null, string relativeToDirectory = null)
        {
            return new SerializationWriter(_registry, relativeToDirectory).WriteRoot(rootName, value, rootType);
        }

        public T DeserializeFromXml<T>(string xml, string relativeToDirectory = null, string id = null)
        {
            return (T)Deserialize(() => ParseXml(xml), typeof(T), relativeToDirectory, id);
        }

        public object DeserializeFromXml(string xml, string relativeToDirectory = null, string id = null)
        {
            return Deserialize(() => ParseXml(xml), typeof(object), relativeToDirectory, id);
        }

        /// <summary>
        /// A reader of the document, for callers that look at its version before reading it.
        /// </summary>
        public XmlSerializationReader CreateXmlReader(string xml)
        {
            var reader = new XmlSerializationReader(_registry);
            reader.Begin(ParseXml(xml), null);
            return reader;
        }

        public void SerializeToBinary(object value, Stream stream, string relativeToDirectory = null)
        {
            var root = new SerializationWriter(_registry, relativeToDirectory).WriteRoot(BinaryRootName, value, null);
            SerializationBinaryFormat.Write(root, stream);
        }

        public byte[] SerializeToBinaryArray(object value, string relativeToDirectory = null)
        {
            using (var stream = new MemoryStream())
            {
                SerializeToBinary(value, stream, relativeToDirectory);
                return stream.ToArray();
            }
        }

        public T DeserializeFromBinary<T>(Stream stream, string relativeToDirectory = null)
        {
            return (T)Deserialize(() => SerializationBinaryFormat.Read(stream), typeof(T), relativeToDirectory, null);
        }

        public T DeserializeFromBinary<T>(byte[] bytes, string relativeToDirectory = null)
        {
            return DeserializeFromBinary<T>(new MemoryStream(bytes), relativeToDirectory);
        }

        public object DeserializeFromBinary(Stream stream, string relativeToDirectory = null)
        {
            return DeserializeFromBinary<object>(stream, relativeToDirectory);
        }

        public object DeserializeFromBinary(byte[] bytes, string relativeToDirectory = null)
        {
            return DeserializeFromBinary<object>(new MemoryStream(bytes), relativeToDirectory);
        }

        const string BinaryRootName = "Root";

        static XElement ParseXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new SerializationException("No xml to read");
            }

            return XElement.Parse(xml);
        }

        object Deserialize(Func<XElement> getRoot, Type expectedType, string relativeToDirectory, string id)
        {
            var reader = new SerializationReader(_registry);

            try
            {
                reader.Begin(getRoot(), relativeToDirectory);
                return reader.ReadRoot(expectedType);
            }
            catch (Exception e)
            {
                var error = new DeserializationException(
                    "Failed to read serialized data{0}: {1}".Fmt(id == null ? "" : " '" + id + "'", e.Message), e, reader.RootObject)
                {
                    FileVersion = reader.Version,
                    SerializerVersion = SerializationVersion.Value,
                };

                if (DeserializeFailed != null)
                {
                    DeserializeFailed(this, new DeserializeFailedEventArgs(id, error));
                }

                throw error;
            }
        }
    }

    public class XmlSerializationReader : SerializationReader
    {
        public XmlSerializationReader(SerializerRegistry registry)
            : base(registry)
        {
        }

        public object ReadXml()
        {
            return ReadRoot(typeof(object));
        }

        // Gives the reader back once the caller is done with it; it keeps nothing to release
        public void Despawn()
        {
        }
    }
}
