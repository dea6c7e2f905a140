/*
 * Emits a constant: the value captured at construction is pushed by a runtime op whenever the
 * expression is read. Get and Peek emit the same op because reading a constant consumes nothing
 * from the stack.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ConstSyntax : TeakSyntax
    {
        readonly object _value;

        public ConstSyntax(object value)
        {
            // A null value is allowed and is pushed as null.
            _value = value;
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
            vm.Push(_value);
        }

        public class Serializer : Serializer<ConstSyntax>
        {
            public override ConstSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ConstSyntax(
                    serializer.Read<object>("Value"));
            }

            public override void SerializeConstructor(ConstSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
            }
        }
    }
}
