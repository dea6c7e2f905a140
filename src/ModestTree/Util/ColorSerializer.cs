/*
 * Writes a Color as four named float channels, R, G, B and A, and reads them back under the same
 * keys in the same order. The key strings must stay identical in both methods for a value to
 * survive a round trip.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class ColorSerializer : StructSerializer<Color>
    {
        [Inject]
        public ColorSerializer() {}

        public override void SerializeConstructor(
            ref Color value, ISerializationWriter writer)
        {
            writer.Write("R", value.r);
            writer.Write("G", value.g);
            writer.Write("B", value.b);
            writer.Write("A", value.a);
        }

        public override void DeserializeConstructor(
            out Color value, int version, ISerializationReader reader)
        {
            // Setting all four fields directly is what makes the out value definitely assigned,
            // with no new Color built first.
            value.r = reader.Read<float>("R");
            value.g = reader.Read<float>("G");
            value.b = reader.Read<float>("B");
            value.a = reader.Read<float>("A");
        }
    }
}
