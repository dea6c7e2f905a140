using System;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Registers serializers in the container under a name and an id; the SerializerRegistry
    /// collects every registration of its container and of the containers above it.
    /// </summary>
    public static class SerializerInstallExtensions
    {
        public static void InstallSerializer(
            this DiContainer container, Type serializedType, Type serializerType, string name, int id)
        {
            Assert.That(serializerType == null || typeof(ISerializer).IsAssignableFrom(serializerType),
                "Type '{0}' is not a serializer", serializerType);

            container.Bind<SerializerRegistration>().FromInstance(new SerializerRegistration
            {
                SerializedType = serializedType,
                SerializerType = serializerType,
                Name = name,
                Id = id,
            }).AsCached();
        }

        public static void InstallSerializer<TSerialized, TSerializer>(this DiContainer container, string name, int id)
            where TSerializer : ISerializer
        {
            container.InstallSerializer(typeof(TSerialized), typeof(TSerializer), name, id);
        }

        public static void InstallSerializerEnum<TSerialized>(this DiContainer container, string name, int id)
            where TSerialized : struct
        {
            container.InstallSerializer(typeof(TSerialized), typeof(PrimitiveSerializer<TSerialized>), name, id);
        }

        // Names an abstract base (or interface) without a serializer of its own
        public static void InstallSerializerInvalid<TSerialized>(this DiContainer container, string name, int id)
        {
            container.InstallSerializer(typeof(TSerialized), null, name, id);
        }
    }
}
