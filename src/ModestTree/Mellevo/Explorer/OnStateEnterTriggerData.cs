/*
 * Carries only the inherited StateId. The nested Serializer writes that one field by name and
 * reads it back, wrapping a bare Guid in a StateId when the data's version is below 245.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OnStateEnterTriggerData : XapiStatementTriggerData
    {
        public class Serializer : SerializerSimple<OnStateEnterTriggerData>
        {
            public override void SerializeConstructor(OnStateEnterTriggerData triggerData, ISerializationWriter writer)
            {
                writer.Write("StateId", triggerData.StateId);
            }

            public override OnStateEnterTriggerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var triggerData = new OnStateEnterTriggerData();

                // Example: version 200 reads a Guid and constructs a StateId from it, while
                // version 245 reads the StateId itself. SerializeConstructor writes only the
                // StateId form.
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
