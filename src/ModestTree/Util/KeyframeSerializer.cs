/*
 * Stores an animation curve Keyframe as four named float entries and, when reading, builds a new
 * Keyframe from the same four entries.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class KeyframeSerializer : StructSerializer<Keyframe>
    {
        [Inject]
        public KeyframeSerializer() {}

        public override void SerializeConstructor(
            ref Keyframe value, ISerializationWriter writer)
        {
            // The four values an animation curve key is made from
            writer.Write("Time", value.time);
            writer.Write("Value", value.value);
            writer.Write("InTangent", value.inTangent);
            writer.Write("OutTangent", value.outTangent);
        }

        public override void DeserializeConstructor(
            out Keyframe value, int version, ISerializationReader reader)
        {
            // The four-argument Keyframe constructor takes its values in this order: time, value,
            // in tangent, out tangent.
            value = new Keyframe(
                reader.Read<float>("Time"), reader.Read<float>("Value"),
                reader.Read<float>("InTangent"), reader.Read<float>("OutTangent"));
        }
    }
}
