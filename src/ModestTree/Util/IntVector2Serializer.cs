/*
 * Stores an IntVector2 as two named int entries, X and Y, and builds it back by reading those same
 * keys.
 */
using Zenject;

namespace ModestTree.Util
{
    public class IntVector2Serializer : StructSerializer<IntVector2>
    {
        /// <summary>
        /// Zenject builds the serializer through this parameterless constructor.
        /// </summary>
        [Inject]
        public IntVector2Serializer() {}

        public override void SerializeConstructor(
            ref IntVector2 value, ISerializationWriter writer)
        {
            // Same keys as the float vectors
            writer.Write("X", value.x);
            writer.Write("Y", value.y);
        }

        public override void DeserializeConstructor(
            out IntVector2 value, int version, ISerializationReader reader)
        {
            value = new IntVector2(reader.Read<int>("X"), reader.Read<int>("Y"));
        }
    }
}
