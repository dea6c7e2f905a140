/*
 * Describes a texture by name, numeric id, texture type, width and height. The nested Serializer
 * stores Type as its integer value and casts it back on read.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelTextureInfo
    {
        public string Name
        {
            get; set;
        }
        public int Id
        {
            get; set;
        }
        public ModelTextureTypes Type
        {
            get; set;
        }
        public float Width
        {
            get; set;
        }
        public float Height
        {
            get; set;
        }

        /// <summary>
        /// Type is set explicitly to Unknown instead of being left at the enum's default value.
        /// </summary>
        public ModelTextureInfo()
        {
            Type = ModelTextureTypes.Unknown;
        }

        public class Serializer : SerializerSimple<ModelTextureInfo>
        {
            public override void SerializeContents(
                ModelTextureInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", value.Name);
                writer.Write("Id", value.Id);
                // Type is stored as a number, so renumbering or reordering ModelTextureTypes would
                // change what previously stored values mean.
                writer.Write("Type", (int)value.Type);
                writer.Write("Width", value.Width);
                writer.Write("Height", value.Height);
            }

            public override void DeserializeContents(
                ModelTextureInfo value, int version, ISerializationReader reader)
            {
                value.Name = reader.Read<string>("Name");
                value.Id = reader.Read<int>("Id");
                // A C# cast to an enum does not check that the integer is a defined member, so any
                // stored integer becomes a Type value.
                value.Type = (ModelTextureTypes)reader.Read<int>("Type");
                value.Width = reader.Read<float>("Width");
                value.Height = reader.Read<float>("Height");
            }
        }
    }
}
