using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// One serializer registered in the container: the type it serializes, the name that type has
    /// in the stream, and an id. A registration with no serializer type marks an abstract base
    /// that only names the type; its values are written through their concrete types.
    /// </summary>
    public class SerializerRegistration
    {
        public Type SerializedType;
        public Type SerializerType;
        public string Name;
        public int Id;
    }

    /// <summary>
    /// The serializers registered in the container (InstallSerializer...), looked up by type and by
    /// the name stored in the stream. A name or id registered twice for different types is an
    /// error, since the stream could not tell them apart.
    /// </summary>
    public class SerializerRegistry
    {
        readonly DiContainer _container;
        readonly Dictionary<Type, SerializerRegistration> _byType = new Dictionary<Type, SerializerRegistration>();
        readonly Dictionary<string, SerializerRegistration> _byName = new Dictionary<string, SerializerRegistration>();
        readonly Dictionary<Type, ISerializer> _serializers = new Dictionary<Type, ISerializer>();
        bool _hasLoaded;

        public SerializerRegistry(DiContainer container)
        {
            _container = container;
        }

        void LoadRegistrations()
        {
            if (_hasLoaded)
            {
                return;
            }

            _hasLoaded = true;
            var byId = new Dictionary<int, SerializerRegistration>();

            foreach (var registration in _container.ResolveAll<SerializerRegistration>())
            {
                SerializerRegistration existing;

                if (_byName.TryGetValue(registration.Name, out existing) && existing.SerializedType != registration.SerializedType)
                {
                    throw new SerializationException(
                        "Serializer name '{0}' is registered for both {1} and {2}".Fmt(registration.Name, existing.SerializedType, registration.SerializedType));
                }

                if (byId.TryGetValue(registration.Id, out existing) && existing.SerializedType != registration.SerializedType)
                {
                    throw new SerializationException(
                        "Serializer id {0} is registered for both {1} and {2}".Fmt(registration.Id, existing.SerializedType, registration.SerializedType));
                }

                _byName[registration.Name] = registration;
                _byType[registration.SerializedType] = registration;
                byId[registration.Id] = registration;
            }
        }

        SerializerRegistration TryGetRegistration(Type type)
        {
            LoadRegistrations();
            SerializerRegistration registration;
            _byType.TryGetValue(type, out registration);
            return registration;
        }

        static readonly Dictionary<Type, Type> _collectionSerializers = new Dictionary<Type, Type>
        {
            { typeof(List<>), typeof(ListSerializer<>) },
            { typeof(Dictionary<,>), typeof(DictionarySerializer<,>) },
            { typeof(SortedList<,>), typeof(SortedListSerializer<,>) },
            { typeof(KeyValuePair<,>), typeof(KeyValuePairSerializer<,>) },
        };

        /// <summary>
        /// The serializer of the type, or of its nearest base class that has one, or the
        /// serializer of a collection type; null when there is none (or the type is registered as
        /// an abstract base only).
        /// </summary>
        public ISerializer TryGetSerializer(Type type)
        {
            Type collectionSerializer;

            if (type.IsGenericType && _collectionSerializers.TryGetValue(type.GetGenericTypeDefinition(), out collectionSerializer)
                && TryGetRegistration(type) == null)
            {
                return GetSerializer(new SerializerRegistration
                {
                    SerializedType = type,
                    SerializerType = collectionSerializer.MakeGenericType(type.GetGenericArguments()),
                });
            }

            for (var current = type; current != null; current = current.BaseType)
            {
                var registration = TryGetRegistration(current);

                if (registration != null && registration.SerializerType != null)
                {
                    return GetSerializer(registration);
                }
            }

            return null;
        }

        ISerializer GetSerializer(SerializerRegistration registration)
        {
            ISerializer serializer;

            if (!_serializers.TryGetValue(registration.SerializedType, out serializer))
            {
                serializer = (ISerializer)_container.Instantiate(registration.SerializerType);
                _serializers.Add(registration.SerializedType, serializer);
            }

            return serializer;
        }

        /// <summary>
        /// The name the type has in the stream; throws when the type is not registered.
        /// </summary>
        public string GetSerializedTypeName(Type type)
        {
            var registration = TryGetRegistration(type);

            if (registration == null)
            {
                throw new SerializationException("No serializer is registered for type '{0}'".Fmt(type));
            }

            return registration.Name;
        }

        public string TryGetSerializedTypeName(Type type)
        {
            var registration = TryGetRegistration(type);
            return registration == null ? null : registration.Name;
        }

        public Type TryGetTypeFromName(string name)
        {
            LoadRegistrations();
            SerializerRegistration registration;
            return _byName.TryGetValue(name, out registration) ? registration.SerializedType : null;
        }
    }
}
