using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Serializer of a value type, passed by reference so that no copy is written or filled.
    /// </summary>
    public abstract class StructSerializer<T> : ISerializer
        where T : struct
    {
        public Type SerializedType
        {
            get { return typeof(T); }
        }

        bool ISerializer.IsReference
        {
            get { return false; }
        }

        bool ISerializer.HasBacklinks
        {
            get { return false; }
        }

        public virtual void SerializeConstructor(ref T value, ISerializationWriter writer)
        {
        }

        public virtual void DeserializeConstructor(out T value, int version, ISerializationReader reader)
        {
            value = default(T);
        }

        public virtual void SerializeContents(ref T value, ISerializationWriter writer)
        {
        }

        public virtual void DeserializeContents(ref T value, int version, ISerializationReader reader)
        {
        }

        void ISerializer.Serialize(object value, ISerializationWriter writer)
        {
            var typed = (T)value;
            SerializeConstructor(ref typed, writer);
            SerializeContents(ref typed, writer);
        }

        object ISerializer.Deserialize(int version, ISerializationReader reader, Action<object> onConstructed)
        {
            T value;
            DeserializeConstructor(out value, version, reader);
            DeserializeContents(ref value, version, reader);
            return value;
        }

        void ISerializer.SerializeBacklinks(object value, ISerializationWriter writer)
        {
        }

        void ISerializer.DeserializeBacklinks(object value, int version, ISerializationReader reader)
        {
        }
    }

    /// <summary>
    /// Stores a value as one primitive: enums by name, and any struct whose serializer overrides
    /// the constructor to write it as text (e.g. an id written as a string).
    /// </summary>
    public class PrimitiveSerializer<T> : StructSerializer<T>
        where T : struct
    {
        public override void SerializeConstructor(ref T value, ISerializationWriter writer)
        {
            writer.WritePrimitive(value);
        }

        public override void DeserializeConstructor(out T value, int version, ISerializationReader reader)
        {
            value = reader.ReadPrimitive<T>();
        }
    }
}
