/*
 * Reads a named external value from the program's statics table at run time. The lookup happens
 * each time the op executes, not at build time, so a value stored after compilation is still seen.
 * Get and Peek are identical because nothing is consumed.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ExternSyntax : TeakSyntax
    {
        readonly string _externKey;

        public ExternSyntax(string externKey)
        {
            _externKey = externKey;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpGetConst);
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            sb.EmitOp(OpGetConst);
        }

        void OpGetConst(TeakVm vm)
        {
            object value;
            // A missing key only logs a warning; the op then still pushes whatever the failed
            // lookup left in value rather than stopping.
            if (!vm.Program.StaticsTable.TryGetValue(_externKey, out value))
            {
                Log.Warn("extern {0} not initialized", _externKey);
            }
            vm.Push(value);
        }

        public class Serializer : Serializer<ExternSyntax>
        {
            public override ExternSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ExternSyntax(
                    serializer.Read<string>("ExternKey"));
            }

            public override void SerializeConstructor(ExternSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("ExternKey", value._externKey);
            }
        }
    }
}
