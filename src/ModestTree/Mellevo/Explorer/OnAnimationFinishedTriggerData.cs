/*
 * Holds an xAPI trigger's StateId, together with an animation root Pid and an animation name. The
 * nested Serializer writes these three fields by name and reads them back in the same order. When
 * the stored data's version is below 245, it rebuilds StateId from a bare Guid.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OnAnimationFinishedTriggerData : XapiStatementTriggerData
    {
        public Pid AnimationRoot;
        public string AnimationName;

        public class Serializer : SerializerSimple<OnAnimationFinishedTriggerData>
        {
            public override void SerializeConstructor(OnAnimationFinishedTriggerData triggerData, ISerializationWriter writer)
            {
                writer.Write("StateId", triggerData.StateId);
                writer.Write("AnimationRoot", triggerData.AnimationRoot);
                writer.Write("AnimationName", triggerData.AnimationName);
            }

            public override OnAnimationFinishedTriggerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var triggerData = new OnAnimationFinishedTriggerData();

                // Example: version 244 reads a Guid and wraps it with new StateId(guid), while
                // version 245 or later reads a StateId directly. SerializeConstructor only ever
                // writes the StateId form.
                if (version < 245)
                {
                    triggerData.StateId = new StateId(reader.Read<Guid>("StateId"));
                }
                else
                {
                    triggerData.StateId = reader.Read<StateId>("StateId");
                }

                triggerData.AnimationRoot = reader.Read<Pid>("AnimationRoot");
                triggerData.AnimationName = reader.Read<string>("AnimationName");
                return triggerData;
            }
        }
    }
}
