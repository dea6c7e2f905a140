using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Serializer of a reference type in three steps: the constructor (what is needed to make
    /// the object), the contents (read once the object exists and can be referred to) and the
    /// backlinks (read after the whole document, for references that may point back up).
    /// </summary>
    public abstract class Serializer<T> : ISerializer
    {
        public Type SerializedType
        {
            get { return typeof(T); }
        }

        bool ISerializer.IsReference
        {
            get { return !typeof(T).IsValueType; }
        }

        bool? _hasBacklinks;

        // True when the serializer overrides SerializeBacklinks
        bool ISerializer.HasBacklinks
        {
            get
            {
                if (!_hasBacklinks.HasValue)
                {
                    var method = GetType().GetMethod(nameof(SerializeBacklinks), new[] { typeof(T), typeof(ISerializationWriter) });
                    _hasBacklinks = method != null && method.DeclaringType != typeof(Serializer<T>);
                }

                return _hasBacklinks.Value;
            }
        }

        public virtual void SerializeConstructor(T value, ISerializationWriter writer)
        {
        }

        public virtual T DeserializeConstructor(int version, ISerializationReader reader)
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        public virtual void SerializeContents(T value, ISerializationWriter writer)
        {
        }

        public virtual void DeserializeContents(T value, int version, ISerializationReader reader)
        {
        }

        public virtual void SerializeBacklinks(T value, ISerializationWriter writer)
        {
        }

        public virtual void DeserializeBacklinks(T value, int version, ISerializationReader reader)
        {
        }

        void ISerializer.Serialize(object value, ISerializationWriter writer)
        {
            SerializeConstructor((T)value, writer);
            SerializeContents((T)value, writer);
        }

        object ISerializer.Deserialize(int version, ISerializationReader reader, Action<object> onConstructed)
        {
            var value = DeserializeConstructor(version, reader);
            onConstructed(value);
            DeserializeContents(value, version, reader);
            return value;
        }

        void ISerializer.SerializeBacklinks(object value, ISerializationWriter writer)
        {
            SerializeBacklinks((T)value, writer);
        }

        void ISerializer.DeserializeBacklinks(object value, int version, ISerializationReader reader)
        {
            DeserializeBacklinks((T)value, version, reader);
        }
    }

    /// <summary>
    /// Serializer of a value with no backlinks; by default it is made with its parameterless
    /// constructor and filled in DeserializeContents.
    /// </summary>
    public abstract class SerializerSimple<T> : Serializer<T>
    {
    }
}
