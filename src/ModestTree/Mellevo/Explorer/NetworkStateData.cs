/*
 * Adds a network serializer to StateData that writes the model state, the nullable expand root,
 * the free-mode roots and the scene-object change dictionary. The dictionary is copied into a
 * SortedList keyed by Pid before writing and turned back into a Dictionary after reading, so
 * entries go out in key order and a null dictionary stays null both ways.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class NetworkStateData : StateData
    {
        public class NetworkSerializer : Serializer<NetworkStateData>
        {
            public override void SerializeConstructor(
                NetworkStateData stateData, ISerializationWriter writer)
            {
                writer.Write("ModelControlState", stateData.ModelState);
                writer.WriteStructNullable("ExpandRoot", stateData.ExpandRoot);
                writer.Write("FreeModeRoot", stateData.FreeModeRoots);

                // Sorted list preserves order when serialized so that the ExpandSceneRoots can be accurately retrieved
                // from the network
                var sceneChanges = stateData.SceneObjectChanges == null ? null :
                          new SortedList<Pid, SceneObjectChangeData>(stateData.SceneObjectChanges);
                // Building the SortedList above compares Pid keys with the default comparer; the
                // keys are already unique because they come from a dictionary.
                writer.Write("SceneObjectChanges", sceneChanges);
            }

            public override NetworkStateData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                var data = new NetworkStateData
                {
                    ModelState = reader.Read<ModelStates?>("ModelControlState"),
                    ExpandRoot = reader.ReadStructNullable<Pid>("ExpandRoot"),
                    FreeModeRoots = reader.Read<List<Pid>>("FreeModeRoot"),
                };

                var sceneObjAddAndRemove = reader.Read<SortedList<Pid, SceneObjectChangeData>>("SceneObjectChanges");

                // ToDictionary cannot hit duplicate keys here, since SortedList keys are unique.
                data.SceneObjectChanges = sceneObjAddAndRemove == null ? null :
                                               sceneObjAddAndRemove.ToDictionary(
                                                   cur => cur.Key, cur => cur.Value);

                return data;
            }
        }
    }
}
