/*
 * Writes a Quaternion's four float components under the keys W, X, Y and Z, with W first, and
 * reads them back in that same order. The key names must stay identical in both methods so each
 * value returns to its own component.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class QuaternionSerializer : StructSerializer<Quaternion>
    {
        [Inject]
        public QuaternionSerializer() {}

        public override void SerializeConstructor(
            ref Quaternion value, ISerializationWriter writer)
        {
            writer.Write("W", value.w);
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
            writer.Write("Z", value.z);
        }

        public override void DeserializeConstructor(
            out Quaternion value, int version, ISerializationReader reader)
        {
            value.w = reader.Read<float>("W");
            value.x = reader.Read<float>("X");
            value.y = reader.Read<float>("Y");
            value.z = reader.Read<float>("Z");
        }
    }
}
