/*
 * Exposes the exception carried by the VM's unwind state as an expression value. The shared
 * Instance is the only object the shown code creates, since the constructor is private.
 * Deserializing returns that same Instance, so no state is written.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class UnwindExceptionSyntax : TeakSyntax
    {
        public static readonly UnwindExceptionSyntax Instance = new UnwindExceptionSyntax();

        UnwindExceptionSyntax()
        {
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpGetUnwindException);
        }

        void OpGetUnwindException(TeakVm vm)
        {
            // Read when the op executes, so it reflects vm.Unwind at that moment rather than at
            // build time.
            vm.Push(vm.Unwind.Exception);
        }

        public class Serializer : Serializer<UnwindExceptionSyntax>
        {
            public override UnwindExceptionSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return UnwindExceptionSyntax.Instance;
            }

            public override void SerializeConstructor(UnwindExceptionSyntax value, ISerializationWriter writer)
            {
            }
        }
    }
}
