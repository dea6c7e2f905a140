/*
 * Abstract base holding the StateId shared by the four trigger data classes shown. Each subclass
 * serializer writes and reads that StateId itself. This base Serializer throws
 * NotSupportedException on both serializing and deserializing, so any call that reaches it fails.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class XapiStatementTriggerData
    {
        public StateId StateId { get; set; }
		
        public class Serializer : Serializer<XapiStatementTriggerData>
		{
            public override void SerializeConstructor(XapiStatementTriggerData triggerData, ISerializationWriter writer)
			{
				throw new NotSupportedException("Cannot serialize abstract class XapiStatementTriggerData");
			}
			
            public override XapiStatementTriggerData DeserializeConstructor(int version, ISerializationReader reader)
			{
				throw new NotSupportedException("Cannot deserialize abstract class XapiStatementTriggerData");
			}
		}
	}
}
