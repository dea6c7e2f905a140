/*
 * Compiles a C-style for loop into labeled jumps. The layout is: initializer; jump to the
 * condition; continue label and advancer; condition label; condition with a branch-if-false to the
 * break label; body; jump back to continue; break label. Because the first jump skips the
 * advancer, the advancer runs only between iterations. Both scoped labels stay open while the body
 * is built, which is where BreakSyntax and ContinueSyntax look them up.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ForSyntax : TeakSyntax
    {
        readonly TeakSyntax _initializer;
        readonly TeakSyntax _condition;
        /// <summary>
        /// Optional. A null advancer emits nothing at the continue label.
        /// </summary>
        readonly TeakSyntax _advancer;
        readonly TeakSyntax _whileTrue;

        public ForSyntax(
            TeakSyntax initializer, TeakSyntax condition,
            TeakSyntax advancer, TeakSyntax whileTrue)
        {
            Assert.That(initializer != null);
            Assert.That(condition != null);
            Assert.That(whileTrue != null);

            _initializer = initializer;
            _condition = condition;
            _advancer = advancer;
            _whileTrue = whileTrue;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // These labels are opened before any child is built and closed only after the break
            // label is pinned, so they cover the whole loop.
            var continueLabel = sb.OpenScopedLabel("$continue");
            var breakLabel = sb.OpenScopedLabel("$break");
            var conditionLabel = sb.MakeLocalLabel();

            _initializer.BuildEnter(sb);
            _initializer.BuildGet(sb);
            _initializer.BuildExit(sb);
            // This jump skips the advancer on the first pass. For example, for (i = 0; i < 2; i++)
            // tests i = 0 before any increment.
            sb.EmitOp(conditionLabel.OpJump);

            sb.PinLabel(continueLabel);

            if (_advancer != null)
            {
                _advancer.BuildEnter(sb);
                _advancer.BuildGet(sb);
                _advancer.BuildExit(sb);
            }

            sb.PinLabel(conditionLabel);

            _condition.BuildEnter(sb);
            _condition.BuildGet(sb);
            _condition.BuildExit(sb);

            sb.EmitOp(breakLabel.OpBranchFalse);

            _whileTrue.BuildEnter(sb);
            _whileTrue.BuildGet(sb);
            _whileTrue.BuildExit(sb);

            sb.EmitOp(continueLabel.OpJump);

            sb.PinLabel(breakLabel);
            sb.CloseScopedLabel(continueLabel);
            sb.CloseScopedLabel(breakLabel);
        }

        public new class Serializer : Serializer<ForSyntax>
        {
            public override ForSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ForSyntax(
                    serializer.Read<TeakSyntax>("Initializer"),
                    serializer.Read<TeakSyntax>("Condition"),
                    serializer.Read<TeakSyntax>("Advancer"),
                    serializer.Read<TeakSyntax>("WhileTrue"));
            }

            public override void SerializeConstructor(ForSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Initializer", value._initializer);
                serializer.Write("Condition", value._condition);
                serializer.Write("Advancer", value._advancer);
                serializer.Write("WhileTrue", value._whileTrue);
            }
        }
    }
}
