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
}
