using System;

namespace ModestTree.Util
{
    /// <summary>
    /// The untyped face of Serializer, StructSerializer and PrimitiveSerializer that the readers
    /// and writers call.
    /// </summary>
    public interface ISerializer
    {
        Type SerializedType { get; }

        // True for reference values that keep their identity (written once, referred to after)
        bool IsReference { get; }

        bool HasBacklinks { get; }

        void Serialize(object value, ISerializationWriter writer);

        // onConstructed is called as soon as the object exists, before its contents are read,
        // so that values inside its contents can refer back to it
        object Deserialize(int version, ISerializationReader reader, Action<object> onConstructed);

        void SerializeBacklinks(object value, ISerializationWriter writer);

        void DeserializeBacklinks(object value, int version, ISerializationReader reader);
    }
}
