using System;

namespace ModestTree.Util
{
    /// <summary>
    /// A document that cannot be read (broken, of a newer version, or naming an unknown type), or a
    /// value that has no serializer.
    /// </summary>
    public class SerializationException : Exception
    {
        public SerializationException(string message)
            : base(message)
        {
        }

        public SerializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by the SerializationManager when a document cannot be read. Result holds the root
    /// object when it had been made before the failure (its contents may be incomplete), else null.
    /// </summary>
    public class DeserializationException : SerializationException
    {
        public DeserializationException(string message, Exception innerException, object result)
            : base(message, innerException)
        {
            Result = result;
        }

        public object Result { get; private set; }

        // The version found in the document and the one the serializers write
        public int FileVersion { get; set; }
        public int SerializerVersion { get; set; }
    }
}
