/*
 * Compiles a ternary choice. The condition is evaluated first, and a branch to labelTrue skips the
 * false arm when the condition holds. Otherwise the false arm runs and jumps to labelFalse, which
 * is pinned after the true arm and so marks the end of the whole expression. Only one arm
 * executes, leaving its single value as the result.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ConditionalSyntax : TeakSyntax
    {
        readonly TeakSyntax _condition;
        readonly TeakSyntax _ifTrue;
        readonly TeakSyntax _ifFalse;

        public ConditionalSyntax(TeakSyntax condition, TeakSyntax ifTrue, TeakSyntax ifFalse)
        {
            Assert.That(condition != null);
            Assert.That(ifTrue != null);
            Assert.That(ifFalse != null);
            _condition = condition;
            _ifTrue = ifTrue;
            _ifFalse = ifFalse;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            _condition.BuildEnter(sb);
            _condition.BuildGet(sb);
            _condition.BuildExit(sb);

            // Both labels are local to this expression, and labelFalse is the shared exit point
            // rather than the start of the false arm.
            var labelFalse = sb.MakeLocalLabel();
            var labelTrue = sb.MakeLocalLabel();

            sb.EmitOp(labelTrue.OpBranchTrue);
            {
                // False option
                _ifFalse.BuildEnter(sb);
                _ifFalse.BuildGet(sb);
                _ifFalse.BuildExit(sb);
                // Without this jump the false arm would fall through into the true arm, and both
                // values would be evaluated.
                sb.EmitOp(labelFalse.OpJump);
            }
            sb.PinLabel(labelTrue);
            {
                // True option
                _ifTrue.BuildEnter(sb);
                _ifTrue.BuildGet(sb);
                _ifTrue.BuildExit(sb);
            }

            sb.PinLabel(labelFalse);
        }

        public class Serializer : Serializer<ConditionalSyntax>
        {
            public override ConditionalSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ConditionalSyntax(
                    serializer.Read<TeakSyntax>("Condition"),
                    serializer.Read<TeakSyntax>("IfTrue"),
                    serializer.Read<TeakSyntax>("IfFalse"));
            }

            public override void SerializeConstructor(ConditionalSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Condition", value._condition);
                serializer.Write("IfTrue", value._ifTrue);
                serializer.Write("IfFalse", value._ifFalse);
            }
        }
    }
}
