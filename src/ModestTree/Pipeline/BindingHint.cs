/*
 * Pairs a member name and a hint name with two untyped object values, and gives the struct a
 * serializer that writes and reads its four fields under fixed string keys.
 */
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Pipeline {
    public struct BindingHint {
        public string MemberName;
        public string HintName;
        public object Target;
        public object Value;

        public class Serializer : StructSerializer<BindingHint> {
            public override void SerializeConstructor(ref BindingHint value, ISerializationWriter writer) {
                writer.Write("MemberName", value.MemberName);
                writer.Write("HintName", value.HintName);
                writer.Write("Target", value.Target);
                writer.Write("Value", value.Value);
            }

            /// <summary>
            /// Because value is an out struct, C# requires every field to be assigned before
            /// return, so any field added to BindingHint must also be read here.
            /// </summary>
            public override void DeserializeConstructor(out BindingHint value, int version, ISerializationReader reader) {
                value.MemberName = reader.Read<string>("MemberName");
                value.HintName = reader.Read<string>("HintName");
                value.Target = reader.Read<object>("Target");
                value.Value = reader.Read<object>("Value");
            }
        }
    }
}
