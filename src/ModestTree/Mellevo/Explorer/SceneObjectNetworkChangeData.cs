using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// One scene object change, addressed either by its own id alone or by a path of ids under the
    /// scene root.
    /// </summary>
    public class SceneObjectNetworkChangeData
    {
        // List of ids that map to the scene root. This is relative to the root,
        // so the first id will be a child of the scene root, the 2nd would be a child of the first, etc.
        // Note that this is to accomodate multi-mesh top level objects (like an open scene file button for example)
        // So if the top level object is not multi-mesh then this list will simply contain one id
        public List<Pid> Ids;
        public NetworkSceneObjectChangeData ChangeData;

        /// <summary>
        /// Ids may be null; that marks a change addressed only by ChangeData.Id.
        /// </summary>
        public class Serializer : Serializer<SceneObjectNetworkChangeData>
        {
            public override void SerializeConstructor(SceneObjectNetworkChangeData value, ISerializationWriter writer)
            {
                writer.Write("Ids", value.Ids);
                writer.Write("ChangeData", value.ChangeData);
            }

            public override SceneObjectNetworkChangeData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new SceneObjectNetworkChangeData
                {
                    Ids = reader.Read<List<Pid>>("Ids"),
                    ChangeData = reader.Read<NetworkSceneObjectChangeData>("ChangeData"),
                };
            }
        }
    }
}
