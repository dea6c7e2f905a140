/*
 * Describes one node of a model's transform hierarchy: name, id, parent id, child ids, mesh id,
 * animation id, a static flag, and a list of component type names. Links in both directions are
 * stored as ids. ModelInfoDatabase.GetRoots reads ParentId, and GetChildren reads ChildIds. The
 * two are set independently and are not kept consistent with each other here. The nested
 * Serializer writes all eight values and reads them back by the same keys.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ModelTransformInfo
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
        /// GetRoots treats -1 as having no parent. A new instance starts at 0, so it counts as a
        /// root only after ParentId is set to -1.
        /// </summary>
        public int ParentId
        {
            get; set;
        }
        /// <summary>
        /// GetChildren resolves these ids in list order against the database's transforms.
        /// </summary>
        public List<int> ChildIds
        {
            get; set;
        }
        /// <summary>
        /// This is an id to resolve with ModelInfoDatabase.GetMesh, which returns null if no mesh
        /// has this id.
        /// </summary>
        public int MeshId
        {
            get; set;
        }
        public int AnimationId
        {
            get; set;
        }
        public bool IsStatic
        {
            get; set;
        }
        public List<string> ComponentTypes
        {
            get; set;
        }

        /// <summary>
        /// The two lists start empty so they can be iterated at once. ParentId, MeshId and
        /// AnimationId stay 0.
        /// </summary>
        public ModelTransformInfo()
        {
            ComponentTypes = new List<string>();
            ChildIds = new List<int>();
        }

        public class Serializer : SerializerSimple<ModelTransformInfo>
        {
            public override void SerializeContents(
                ModelTransformInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", value.Name);
                writer.Write("Id", value.Id);
                writer.Write("ParentId", value.ParentId);
                writer.Write("ChildIds", value.ChildIds);
                writer.Write("MeshId", value.MeshId);
                writer.Write("AnimationId", value.AnimationId);
                writer.Write("IsStatic", value.IsStatic);
                writer.Write("ComponentTypes", value.ComponentTypes);
            }

            /// <summary>
            /// Deserialization replaces both lists created by the constructor with the ones that
            /// are read.
            /// </summary>
            public override void DeserializeContents(
                ModelTransformInfo value, int version, ISerializationReader reader)
            {
                value.Name = reader.Read<string>("Name");
                value.Id = reader.Read<int>("Id");
                value.ParentId = reader.Read<int>("ParentId");
                value.ChildIds = reader.Read<List<int>>("ChildIds");
                value.MeshId = reader.Read<int>("MeshId");
                value.AnimationId = reader.Read<int>("AnimationId");
                value.IsStatic = reader.Read<bool>("IsStatic");
                value.ComponentTypes = reader.Read<List<string>>("ComponentTypes");
            }
        }
    }
}
