/*
 * Writes a Rect as X, Y, Width and Height floats and reads the same four keys back into an out
 * Rect.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class RectSerializer : StructSerializer<Rect>
    {
        [Inject]
        public RectSerializer() {}

        public override void SerializeConstructor(
            ref Rect value, ISerializationWriter writer)
        {
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
            writer.Write("Width", value.width);
            writer.Write("Height", value.height);
        }

        public override void DeserializeConstructor(
            out Rect value, int version, ISerializationReader reader)
        {
            // Rect exposes these values as properties, so the out value must be assigned whole
            // before any setter can be called on it.
            value = new Rect();

            value.x = reader.Read<float>("X");
            value.y = reader.Read<float>("Y");
            value.width = reader.Read<float>("Width");
            value.height = reader.Read<float>("Height");
        }
    }
}
