/*
 * Holds flat lists of transforms, meshes, materials, textures and animations that refer to one
 * another by integer Id, and resolves those references by linear scans. Single lookups return the
 * first entry with a matching Id, or null if there is none. The list resolvers collect every
 * match, so an id with no entry is dropped and an id shared by two entries yields both. The
 * constructor starts with empty lists, and deserialization replaces each list with the one it
 * reads.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelInfoDatabase
    {
        /// <summary>
        /// List order matters: GetRoots returns transforms in this order.
        /// </summary>
        public List<ModelTransformInfo> Transforms;
        public List<ModelMeshInfo> Meshs;
        public List<ModelMaterialInfo> Materials;
        public List<ModelTextureInfo> Textures;
        public List<ModelAnimationInfo> Animations;

        /// <summary>
        /// The lists start empty so that lookups and sums work on a fresh instance before anything
        /// is loaded.
        /// </summary>
        public ModelInfoDatabase()
        {
            Transforms = new List<ModelTransformInfo>();
            Meshs = new List<ModelMeshInfo>();
            Materials = new List<ModelMaterialInfo>();
            Textures = new List<ModelTextureInfo>();
            Animations = new List<ModelAnimationInfo>();
        }

        /// <summary>
        /// This scans the whole list, so the cost grows with the number of transforms. If two
        /// entries share an id, only the earlier one is ever returned. The other four Get methods
        /// work the same way on their own lists.
        /// </summary>
        public ModelTransformInfo GetTransform(int id)
        {
            foreach (var info in Transforms)
            {
                if (info.Id == id)
                {
                    return info;
                }
            }
            return null;
        }

        public ModelMeshInfo GetMesh(int id)
        {
            foreach (var info in Meshs)
            {
                if (info.Id == id)
                {
                    return info;
                }
            }
            return null;
        }

        public ModelMaterialInfo GetMaterial(int id)
        {
            foreach (var info in Materials)
            {
                if (info.Id == id)
                {
                    return info;
                }
            }
            return null;
        }

        public ModelTextureInfo GetTexture(int id)
        {
            foreach (var info in Textures)
            {
                if (info.Id == id)
                {
                    return info;
                }
            }
            return null;
        }

        public ModelAnimationInfo GetAnimation(int id)
        {
            foreach (var info in Animations)
            {
                if (info.Id == id)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// A root is any transform whose ParentId is exactly -1. For example, with ParentIds -1, 0
        /// and -1, the first and third are returned in list order. A transform whose ParentId names
        /// a missing id is not treated as a root.
        /// </summary>
        public List<ModelTransformInfo> GetRoots()
        {
            var result = new List<ModelTransformInfo>();

            foreach (var node in Transforms)
            {
                if (node.ParentId == -1)
                {
                    result.Add(node);
                }
            }

            return result;
        }

        /// <summary>
        /// The outer loop follows ChildIds, so the result keeps that order: ChildIds [5, 3] yields
        /// transform 5 and then transform 3. Each child id scans every transform. If ChildIds is
        /// null, the foreach throws NullReferenceException.
        /// </summary>
        public List<ModelTransformInfo> GetChildren(ModelTransformInfo info)
        {
            var result = new List<ModelTransformInfo>();

            foreach (var id in info.ChildIds)
            {
                foreach (var childNode in Transforms)
                {
                    if (childNode.Id == id)
                    {
                        result.Add(childNode);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same nested pattern as GetChildren. The result follows the order of info.MaterialIds,
        /// and an id that appears twice adds its material twice.
        /// </summary>
        public List<ModelMaterialInfo> GetMaterials(ModelMeshInfo info)
        {
            var result = new List<ModelMaterialInfo>();

            foreach (var materialId in info.MaterialIds)
            {
                foreach (var material in Materials)
                {
                    if (material.Id == materialId)
                    {
                        result.Add(material);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves info.TextureIds in their listed order, skipping ids that match no texture.
        /// </summary>
        public List<ModelTextureInfo> GetTextures(ModelMaterialInfo info)
        {
            var result = new List<ModelTextureInfo>();

            foreach (var textureId in info.TextureIds)
            {
                foreach (var texture in Textures)
                {
                    if (texture.Id == textureId)
                    {
                        result.Add(texture);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns 0 for an empty mesh list. Meshes with 12 and 30 faces give 42. In the default
        /// unchecked context, a sum past int.MaxValue wraps to a negative number.
        /// </summary>
        public int GetTotalFaceCount()
        {
            int faceCount = 0;
            foreach (var meshInfo in this.Meshs)
            {
                faceCount += meshInfo.NumFaces;
            }
            return faceCount;
        }

        public class Serializer : SerializerSimple<ModelInfoDatabase>
        {
            public override void SerializeContents(
                ModelInfoDatabase value, ISerializationWriter writer)
            {
                writer.Write("Transforms", value.Transforms);
                writer.Write("Meshs", value.Meshs);
                writer.Write("Materials", value.Materials);
                writer.Write("Textures", value.Textures);
                writer.Write("Animations", value.Animations);
            }

            /// <summary>
            /// The lists read here replace the empty ones created by the constructor.
            /// </summary>
            public override void DeserializeContents(
                ModelInfoDatabase value, int version, ISerializationReader reader)
            {
                value.Transforms = reader.Read<List<ModelTransformInfo>>("Transforms");
                value.Meshs = reader.Read<List<ModelMeshInfo>>("Meshs");
                value.Materials = reader.Read<List<ModelMaterialInfo>>("Materials");
                value.Textures = reader.Read<List<ModelTextureInfo>>("Textures");
                value.Animations = reader.Read<List<ModelAnimationInfo>>("Animations");
            }
        }
    }
}
