/*
 * Describes one animation by name, numeric id, length in seconds and keyframe count. The nested
 * Serializer writes the four values under keys that match the property names and reads them back
 * in the same order.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelAnimationInfo
    {
        public string Name
        {
            get; set;
        }
        /// <summary>
        /// This is the value ModelInfoDatabase.GetAnimation compares against when resolving an id.
        /// </summary>
        public int Id
        {
            get; set;
        }
        public float LengthInSeconds
        {
            get; set;
        }
        public int NumKeyframes
        {
            get; set;
        }

        public class Serializer : SerializerSimple<ModelAnimationInfo>
        {
            public override void SerializeContents(
                ModelAnimationInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", value.Name);
                writer.Write("Id", value.Id);
                writer.Write("LengthInSeconds", value.LengthInSeconds);
                writer.Write("NumKeyframes", value.NumKeyframes);
            }

            /// <summary>
            /// Every stored version is read with the same four keys.
            /// </summary>
            public override void DeserializeContents(
                ModelAnimationInfo value, int version, ISerializationReader reader)
            {
                value.Name = reader.Read<string>("Name");
                value.Id = reader.Read<int>("Id");
                value.LengthInSeconds = reader.Read<float>("LengthInSeconds");
                value.NumKeyframes = reader.Read<int>("NumKeyframes");
            }
        }
    }
}
