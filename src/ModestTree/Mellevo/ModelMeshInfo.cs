/*
 * Describes a mesh by name, numeric id, vertex count, face count and the ids of its materials.
 * ModelInfoDatabase.GetTotalFaceCount sums NumFaces, and GetMaterials resolves MaterialIds. The
 * nested Serializer uses keys spelled exactly like the properties, including NumVerticies.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelMeshInfo
    {
        public string Name
        {
            get; set;
        }
        public int Id
        {
            get; set;
        }
        /// <summary>
        /// The serializer key is spelled the same way as this property, so renaming the property
        /// alone leaves stored data readable, but changing the key string does not.
        /// </summary>
        public int NumVerticies
        {
            get; set;
        }
        public int NumFaces
        {
            get; set;
        }
        public List<int> MaterialIds
        {
            get; set;
        }

        /// <summary>
        /// MaterialIds starts empty so GetMaterials can iterate a new mesh safely.
        /// </summary>
        public ModelMeshInfo()
        {
            MaterialIds = new List<int>();
        }

        public class Serializer : SerializerSimple<ModelMeshInfo>
        {
            public override void SerializeContents(
                ModelMeshInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", value.Name);
                writer.Write("Id", value.Id);
                writer.Write("NumVerticies", value.NumVerticies);
                writer.Write("NumFaces", value.NumFaces);
                writer.Write("MaterialIds", value.MaterialIds);
            }

            /// <summary>
            /// Reads the five values back under the same keys SerializeContents wrote them with.
            /// </summary>
            public override void DeserializeContents(
                ModelMeshInfo value, int version, ISerializationReader reader)
            {
                value.Name = reader.Read<string>("Name");
                value.Id = reader.Read<int>("Id");
                value.NumVerticies = reader.Read<int>("NumVerticies");
                value.NumFaces = reader.Read<int>("NumFaces");
                value.MaterialIds = reader.Read<List<int>>("MaterialIds");
            }
        }
    }
}
