using System;

namespace ModestTree.Util
{
    /// <summary>
    /// A serialized file that could not be read whole, most often because it was written with
    /// another version of its serializers. Result holds what could be read, or null.
    /// </summary>
    public class DeserializationException : Exception
    {
        public DeserializationException(
            string message, object result, int fileVersion, int serializerVersion, Exception innerException = null)
            : base(message, innerException)
        {
            Result = result;
            FileVersion = fileVersion;
            SerializerVersion = serializerVersion;
        }

        public object Result { get; }
        public int FileVersion { get; }
        public int SerializerVersion { get; }
    }
}
