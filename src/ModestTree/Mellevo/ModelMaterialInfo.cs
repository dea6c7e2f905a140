/*
 * Describes a material by name, numeric id, shader type name and the ids of its textures, which
 * ModelInfoDatabase.GetTextures resolves. TextureIds is written and read under the key
 * "TextureNames" on both sides, so that key string, not the property name, is what stored data
 * depends on.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelMaterialInfo
    {
        public string Name
        {
            get; set;
        }
        public int Id
        {
            get; set;
        }
        public string ShaderType
        {
            get; set;
        }
        public List<int> TextureIds
        {
            get; set;
        }

        /// <summary>
        /// Starting with an empty list lets GetTextures iterate a new material without a null
        /// check.
        /// </summary>
        public ModelMaterialInfo()
        {
            TextureIds = new List<int>();
        }

        public class Serializer : SerializerSimple<ModelMaterialInfo>
        {
            public override void SerializeContents(
                ModelMaterialInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", value.Name);
                writer.Write("Id", value.Id);
                writer.Write("ShaderType", value.ShaderType);
                writer.Write("TextureNames", value.TextureIds);
            }

            /// <summary>
            /// Uses the same "TextureNames" key as SerializeContents.
            /// </summary>
            public override void DeserializeContents(
                ModelMaterialInfo value, int version, ISerializationReader reader)
            {
                value.Name = reader.Read<string>("Name");
                value.Id = reader.Read<int>("Id");
                value.ShaderType = reader.Read<string>("ShaderType");
                value.TextureIds = reader.Read<List<int>>("TextureNames");
            }
        }
    }
}
