/*
 * Collects a state change plus scene-object changes to send together, with a SyncImmediate flag.
 * Both AddSceneObjectChange overloads create the list on first use and wrap each change in an
 * envelope holding a NetworkSceneObjectChangeData. The first overload merges into an existing
 * envelope that has no Ids, while the second appends a new envelope carrying a copy of the id path
 * every time.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class StateNetworkChangeData
    {
        public NetworkStateData StateData;

        public List<SceneObjectNetworkChangeData> SceneObjectChanges;

        public bool SyncImmediate;

        public void AddSceneObjectChange(SceneObjectChangeData changeData)
        {
            if (SceneObjectChanges == null)
            {
                SceneObjectChanges = new List<SceneObjectNetworkChangeData>();
            }

            // The loop below does not break, so if several root-level envelopes share the Id the
            // last one wins; only envelopes with null Ids are candidates, so path-addressed ones
            // are never merged into.
            SceneObjectNetworkChangeData envelope = null;

            foreach (var objEnvelope in SceneObjectChanges)
            {
                if (objEnvelope.Ids == null && objEnvelope.ChangeData.Id == changeData.Id)
                {
                    envelope = objEnvelope;
                }
            }

            if (envelope == null)
            {
                envelope = new SceneObjectNetworkChangeData
                {
                    ChangeData = new NetworkSceneObjectChangeData
                    {
                        Id = changeData.Id,
                    },
                };

                SceneObjectChanges.Add(envelope);
            }

            // Example: two calls with the same Id produce one envelope with both changes applied
            // in call order.
            envelope.ChangeData.Apply(changeData);
        }

        public void AddSceneObjectChange(List<Pid> ids, SceneObjectChangeData changeData)
        {
            if (SceneObjectChanges == null)
            {
                SceneObjectChanges = new List<SceneObjectNetworkChangeData>();
            }

            // The id list is copied, so later edits to the caller's list do not alter the
            // envelope; calling twice with the same ids yields two envelopes.
            var envelope = new SceneObjectNetworkChangeData
            {
                Ids = new List<Pid>(ids),
                ChangeData = new NetworkSceneObjectChangeData
                {
                    Id = changeData.Id,
                },
            };

            envelope.ChangeData.Apply(changeData);

            SceneObjectChanges.Add(envelope);
        }

        public class Serializer : Serializer<StateNetworkChangeData>
        {
            public override void SerializeConstructor(
                StateNetworkChangeData value, ISerializationWriter writer)
            {
                writer.Write("StateData", value.StateData);
                writer.Write("SceneObjectChanges", value.SceneObjectChanges);
                writer.Write("SyncImmediate", value.SyncImmediate);
            }

            public override StateNetworkChangeData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new StateNetworkChangeData
                {
                    StateData = reader.Read<NetworkStateData>("StateData"),
                    SceneObjectChanges = reader.Read<List<SceneObjectNetworkChangeData>>("SceneObjectChanges"),
                    SyncImmediate = reader.Read<bool>("SyncImmediate"),
                };
            }
        }
    }
}
