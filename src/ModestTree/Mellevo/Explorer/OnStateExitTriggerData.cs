/*
 * Carries only the inherited StateId. Its nested Serializer writes that single field by name and
 * reads it back, converting a stored Guid into a StateId for data whose version is below 245.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OnStateExitTriggerData : XapiStatementTriggerData
    {
        public class Serializer : SerializerSimple<OnStateExitTriggerData>
        {
            public override void SerializeConstructor(OnStateExitTriggerData triggerData, ISerializationWriter writer)
            {
                writer.Write("StateId", triggerData.StateId);
            }

            public override OnStateExitTriggerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var triggerData = new OnStateExitTriggerData();

                // The version check is the same as in the other trigger serializers. Below 245 the
                // field is read as a Guid and wrapped, and from 245 on it is read as a StateId.
                if (version < 245)
                {
                    triggerData.StateId = new StateId(reader.Read<Guid>("StateId"));
                }
                else
                {
                    triggerData.StateId = reader.Read<StateId>("StateId");
                }

                return triggerData;
            }
        }
    }
}
