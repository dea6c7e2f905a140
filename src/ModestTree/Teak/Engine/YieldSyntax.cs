/*
 * Compiles a yield: the wrapped syntax is built in full, then the VM is put in the yield state,
 * and on resuming a check confirms its driver cleared that state. The nested serializer
 * round-trips the wrapped syntax under "Value".
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class YieldSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;

        public YieldSyntax(
            TeakSyntax value)
        {
            _value = value;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            _value.BuildEnter(sb);
            _value.BuildGet(sb);
            _value.BuildExit(sb);

            // Emitted after the value's exit step, so the VM yields only once the value is
            // produced.
            sb.EmitOp(OpYield);
            sb.EmitOp(OpAssertYieldConsumed);
        }

        static void OpYield(TeakVm vm)
        {
            vm.State = TeakVm.States.Yield;
        }

        static void OpAssertYieldConsumed(TeakVm vm)
        {
            // Fails if execution resumed while the state still reads Yield.
            Assert.That(vm.State != TeakVm.States.Yield);
        }

        public class Serializer : Serializer<YieldSyntax>
        {
            public override void SerializeConstructor(
                YieldSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
            }

            public override YieldSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                return new YieldSyntax(
                    serializer.Read<TeakSyntax>("Value", false));
            }
        }
    }
}
