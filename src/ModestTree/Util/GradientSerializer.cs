/*
 * Serializes a Unity Gradient as its color-key array, its alpha-key array and its blend mode, and
 * builds a new Gradient from those three entries. The two struct serializers below cover the
 * element types of those arrays, GradientColorKey and GradientAlphaKey. Each stores one value and
 * its time. A color key's Color is written as a nested Color value, which is the type
 * ColorSerializer handles. Every Read uses the key and type of the matching Write, in the same
 * order.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class GradientSerializer : Serializer<Gradient>
    {
        [Inject]
        public GradientSerializer() {}

        public override void SerializeConstructor(
            Gradient value, ISerializationWriter writer)
        {
            writer.Write("ColorKeys", value.colorKeys);
            writer.Write("AlphaKeys", value.alphaKeys);
            writer.Write("Mode", value.mode);
        }

        public override Gradient DeserializeConstructor(
            int version, ISerializationReader reader)
        {
            // The initializer assigns through the Gradient's properties, so the arrays read here
            // replace whatever keys a newly constructed Gradient starts with.
            return new Gradient()
            {
                colorKeys = reader.Read<GradientColorKey[]>("ColorKeys"),
                alphaKeys = reader.Read<GradientAlphaKey[]>("AlphaKeys"),
                mode = reader.Read<GradientMode>("Mode"),
            };
        }
    }

    public class GradientColorKeySerializer : StructSerializer<GradientColorKey>
    {
        [Inject]
        public GradientColorKeySerializer() {}

        public override void SerializeConstructor(
            ref GradientColorKey value, ISerializationWriter writer)
        {
            writer.Write("Color", value.color);
            writer.Write("Time", value.time);
        }

        public override void DeserializeConstructor(
            out GradientColorKey value, int version, ISerializationReader reader)
        {
            value.color = reader.Read<Color>("Color");
            value.time = reader.Read<float>("Time");
        }
    }

    public class GradientAlphaKeySerializer : StructSerializer<GradientAlphaKey>
    {
        [Inject]
        public GradientAlphaKeySerializer() {}

        public override void SerializeConstructor(
            ref GradientAlphaKey value, ISerializationWriter writer)
        {
            writer.Write("Alpha", value.alpha);
            writer.Write("Time", value.time);
        }

        public override void DeserializeConstructor(
            out GradientAlphaKey value, int version, ISerializationReader reader)
        {
            value.alpha = reader.Read<float>("Alpha");
            value.time = reader.Read<float>("Time");
        }
    }
}
