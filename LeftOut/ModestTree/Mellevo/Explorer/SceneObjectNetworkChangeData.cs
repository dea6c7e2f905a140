/*
 * Pairs a list of scene object ids with one SceneObjectChangeData, so a single change record is
 * addressed to every listed object at once. The Serializer writes both values under the keys "Ids"
 * and "ChangeData" and reads them back into a new instance. Neither field is initialised, so both
 * stay null until set.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectNetworkChangeData
    {
        public List<Pid> Ids;
        public SceneObjectChangeData ChangeData;

        public class Serializer : Serializer<SceneObjectNetworkChangeData>
        {
            public override void SerializeConstructor(SceneObjectNetworkChangeData value, ISerializationWriter writer)
            {
                writer.Write("Ids", value.Ids);
                writer.Write("ChangeData", value.ChangeData);
            }

            public override SceneObjectNetworkChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new SceneObjectNetworkChangeData
                {
                    Ids = reader.Read<List<Pid>>("Ids"),
                    ChangeData = reader.Read<SceneObjectChangeData>("ChangeData")
                };
            }
        }
    }
}
