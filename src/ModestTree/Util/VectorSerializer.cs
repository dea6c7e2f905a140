/*
 * Serializers for Vector2, Vector3 and Vector4 that write each float component under its letter
 * key and read the same keys back into an out struct. Vector4 writes W first and then X, Y and Z,
 * as QuaternionSerializer does, while the other two start at X. Reads follow each type's own write
 * order.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class Vector2Serializer : StructSerializer<Vector2>
    {
        [Inject]
        public Vector2Serializer() {}
        public override void SerializeConstructor(
            ref Vector2 value, ISerializationWriter writer)
        {
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
        }

        public override void DeserializeConstructor(
            out Vector2 value, int version, ISerializationReader reader)
        {
            // Assigning every field directly makes the out value definitely assigned without
            // building a new struct first, unlike RectSerializer, whose values are properties.
            value.x = reader.Read<float>("X");
            value.y = reader.Read<float>("Y");
        }
    }

    public class Vector3Serializer : StructSerializer<Vector3>
    {
        [Inject]
        public Vector3Serializer() {}
        public override void SerializeConstructor(
            ref Vector3 value, ISerializationWriter writer)
        {
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
            writer.Write("Z", value.z);
        }

        public override void DeserializeConstructor(
            out Vector3 value, int version, ISerializationReader reader)
        {
            value.x = reader.Read<float>("X");
            value.y = reader.Read<float>("Y");
            value.z = reader.Read<float>("Z");
        }
    }

    public class Vector4Serializer : StructSerializer<Vector4>
    {
        [Inject]
        public Vector4Serializer() {}
        public override void SerializeConstructor(
            ref Vector4 value, ISerializationWriter writer)
        {
            writer.Write("W", value.w);
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
            writer.Write("Z", value.z);
        }

        public override void DeserializeConstructor(
            out Vector4 value, int version, ISerializationReader reader)
        {
            // The stored order starts with W, so keep these reads in step with the writes above
            // when changing either.
            value.w = reader.Read<float>("W");
            value.x = reader.Read<float>("X");
            value.y = reader.Read<float>("Y");
            value.z = reader.Read<float>("Z");
        }
    }
}
