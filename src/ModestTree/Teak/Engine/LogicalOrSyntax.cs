/*
 * Compiles a short-circuit OR over one or more operands. The first operand is evaluated first.
 * Before each further operand, a short-circuit-on-true op may jump to the shared end label; on the
 * fall-through path a discard drops the current result, so only the next operand's value remains.
 */
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class LogicalOrSyntax : TeakSyntax
    {
        readonly TeakSyntax[] _parameters;

        public LogicalOrSyntax(params TeakSyntax[] parameters)
        {
            Assert.That(parameters.All(cur => cur != null));
            _parameters = parameters;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // One label serves all operands. For example, a || b || c emits a, test, pop, b, test,
            // pop, c, then pins the label.
            var label = sb.MakeLocalLabel();
            // _parameters[0] is read unconditionally, so at least one operand is required.
            _parameters[0].BuildEnter(sb);
            _parameters[0].BuildGet(sb);
            _parameters[0].BuildExit(sb);

            for (int i = 1; i < _parameters.Length; ++i)
            {
                sb.EmitOp(label.OpShortCircutTrue);
                sb.EmitOp(OpDiscard);

                _parameters[i].BuildEnter(sb);
                _parameters[i].BuildGet(sb);
                _parameters[i].BuildExit(sb);
            }

            sb.PinLabel(label);
        }

        static void OpDiscard(TeakVm vm)
        {
            vm.PopSingle();
        }

        public new class Serializer : Serializer<LogicalOrSyntax>
        {
            public override LogicalOrSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new LogicalOrSyntax(
                    serializer.Read<TeakSyntax[]>("Parameters"));
            }

            public override void SerializeConstructor(LogicalOrSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Parameters", value._parameters);
            }
        }
    }
}
