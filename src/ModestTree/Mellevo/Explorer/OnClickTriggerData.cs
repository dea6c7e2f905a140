/*
 * Holds a StateId plus an optional object Pid and an optional hit point Pid. The nested Serializer
 * writes all three by name, with the two optional ones written through WriteStructNullable so that
 * null is stored. Reading upgrades older data by version: below 245, StateId comes from a bare
 * Guid, and below 231, the hit point id is converted from a Guid.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OnClickTriggerData : XapiStatementTriggerData
    {
        public Pid? ObjectId;
        public Pid? HitpointId;

        public class Serializer : SerializerSimple<OnClickTriggerData>
        {
            public override void SerializeConstructor(OnClickTriggerData triggerData, ISerializationWriter writer)
            {
                writer.Write("StateId", triggerData.StateId);
                writer.WriteStructNullable("ObjectId", triggerData.ObjectId);
                writer.WriteStructNullable("HitpointId", triggerData.HitpointId);
            }

            public override OnClickTriggerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var triggerData = new OnClickTriggerData();

                if (version < 245)
                {
                    triggerData.StateId = new StateId(reader.Read<Guid>("StateId"));
                }
                else
                {
                    triggerData.StateId = reader.Read<StateId>("StateId");
                }

                triggerData.ObjectId = reader.ReadStructNullable<Pid>("ObjectId");

                // Data with version 230 or lower stored HitpointId as a nullable Guid. A present
                // value is converted through HitPointDataHelper.ConvertIdToPid, and an absent one
                // leaves HitpointId null. Example: version 240 takes the Guid path for StateId
                // above but the Pid path here.
                if (version < 231)
                {
                    var oldHitpointId = reader.ReadStructNullable<Guid>("HitpointId");

                    if (oldHitpointId.HasValue)
                    {
                        triggerData.HitpointId = HitPointDataHelper.ConvertIdToPid(oldHitpointId.Value);
                    }
                }
                else
                {
                    triggerData.HitpointId = reader.ReadStructNullable<Pid>("HitpointId");
                }

                return triggerData;
            }
        }
    }
}
