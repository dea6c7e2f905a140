/*
 * Pushes the VM's current call frame itself as a value, through a single shared instance.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class TopFrameSyntax : TeakSyntax
    {
        public static readonly TopFrameSyntax Instance = new TopFrameSyntax();

        /// <summary>
        /// The constructor is private so Instance is the only object. Deserialization returns it as
        /// well.
        /// </summary>
        TopFrameSyntax()
        {
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpGet);
        }

        static void OpGet(TeakVm vm)
        {
            vm.Push(vm.TopFrame);
        }

        public new class Serializer : Serializer<TopFrameSyntax>
        {
            public override TopFrameSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return TopFrameSyntax.Instance;
            }

            /// <summary>
            /// Nothing is stored, since the type carries no state.
            /// </summary>
            public override void SerializeConstructor(TopFrameSyntax value, ISerializationWriter serializer)
            {
            }
        }
    }
}
