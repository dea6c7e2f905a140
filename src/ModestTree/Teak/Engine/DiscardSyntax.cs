/*
 * Evaluates an expression for its effects and drops the result. BuildEnter builds the value
 * completely, and BuildGet emits an op that pops one entry off the VM stack.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class DiscardSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;

        public DiscardSyntax(TeakSyntax value)
        {
            Assert.That(value != null);
            _value = value;
        }

        /// <summary>
        /// The whole value, including its exit step, is built during the enter step, so its result
        /// is already on the stack when BuildGet runs.
        /// </summary>
        public override void BuildEnter(TeakBytecode sb)
        {
            _value.BuildEnter(sb);
            _value.BuildGet(sb);
            _value.BuildExit(sb);
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpDiscard);
        }

        /// <summary>
        /// Pops exactly one value and ignores it.
        /// </summary>
        static void OpDiscard(TeakVm vm)
        {
            vm.PopSingle();
        }

        public new class Serializer : Serializer<DiscardSyntax>
        {
            public override DiscardSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new DiscardSyntax(
                    serializer.Read<TeakSyntax>("Value"));
            }

            public override void SerializeConstructor(DiscardSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
            }
        }
    }
}
