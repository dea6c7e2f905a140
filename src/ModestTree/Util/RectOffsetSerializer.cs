/*
 * Stores a RectOffset's four integer edges as Left, Right, Bottom and Top. RectOffset is a class,
 * so this derives from Serializer rather than StructSerializer, and deserializing returns a fresh
 * instance instead of filling an out parameter.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class RectOffsetSerializer : Serializer<RectOffset>
    {
        [Inject]
        public RectOffsetSerializer() {}

        public override void SerializeConstructor(
            RectOffset value, ISerializationWriter writer)
        {
            writer.Write("Left", value.left);
            writer.Write("Right", value.right);
            writer.Write("Bottom", value.bottom);
            writer.Write("Top", value.top);
        }

        public override RectOffset DeserializeConstructor(
            int version, ISerializationReader reader)
        {
            // Assigning by property name means the stored Bottom-before-Top order does not have to
            // match any constructor argument order.
            return new RectOffset()
            {
                left = reader.Read<int>("Left"),
                right = reader.Read<int>("Right"),
                bottom = reader.Read<int>("Bottom"),
                top = reader.Read<int>("Top")
            };
        }
    }
}
