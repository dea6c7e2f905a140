/*
 * Compiles a condition-first while loop: the continue label sits at the top, then the condition, a
 * branch to the break label when it is false, the body, and a jump back to the top. The
 * "$continue" and "$break" scoped labels stay open while the body is built, so nested continue and
 * break statements jump to them.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class WhileSyntax : TeakSyntax
    {
        readonly TeakSyntax _condition;
        readonly TeakSyntax _whileTrue;

        public WhileSyntax(TeakSyntax condition, TeakSyntax whileTrue)
        {
            Assert.That(condition != null);
            Assert.That(whileTrue != null);

            _condition = condition;
            _whileTrue = whileTrue;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // Pinning continue before the condition means a continue re-tests the condition rather
            // than re-entering the body directly.
            var continueLabel = sb.OpenScopedLabel("$continue");
            var breakLabel = sb.OpenScopedLabel("$break");

            sb.PinLabel(continueLabel);

            _condition.BuildEnter(sb);
            _condition.BuildGet(sb);
            _condition.BuildExit(sb);

            // If the condition is false on the first test, the body never runs.
            sb.EmitOp(breakLabel.OpBranchFalse);

            _whileTrue.BuildEnter(sb);
            _whileTrue.BuildGet(sb);
            _whileTrue.BuildExit(sb);

            sb.EmitOp(continueLabel.OpJump);

            // Both scoped labels are closed only after break is pinned, so the whole body sees
            // them.
            sb.PinLabel(breakLabel);

            sb.CloseScopedLabel(continueLabel);
            sb.CloseScopedLabel(breakLabel);
        }

#region Serialization

        public new class Serializer : Serializer<WhileSyntax>
        {
            public override WhileSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                return new WhileSyntax(
                    serializer.Read<TeakSyntax>("Condition"),
                    serializer.Read<TeakSyntax>("WhileTrue"));
            }

            public override void SerializeConstructor(
                WhileSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Condition", value._condition);
                serializer.Write("WhileTrue", value._whileTrue);
            }
        }

#endregion
    }
}
