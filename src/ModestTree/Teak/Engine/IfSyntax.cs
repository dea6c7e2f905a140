/*
 * Compiles an if statement from a required condition and two optional branches, choosing one of
 * three layouts depending on which branches are present. The condition is always built first. Each
 * layout then uses at most two local labels and branches on the condition's result.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class IfSyntax : TeakSyntax
    {
        readonly TeakSyntax _condition;
        readonly TeakSyntax _ifTrue;
        readonly TeakSyntax _ifFalse;

        public IfSyntax(TeakSyntax condition, TeakSyntax ifTrue, TeakSyntax ifFalse)
        {
            // Both branches may be null. In that case only the condition's code is emitted, with
            // no branch op after it.
            Assert.That(condition != null);

            _condition = condition;
            _ifTrue = ifTrue;
            _ifFalse = ifFalse;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            _condition.BuildEnter(sb);
            _condition.BuildGet(sb);
            _condition.BuildExit(sb);

            // With both branches present, a branch-true op jumps to ifTrueLabel; otherwise
            // execution falls into the false code, jumps over the true code, and both paths meet
            // at skipBranchLabel. The false branch is placed first because it is the fall-through
            // path.
            if (_ifTrue != null && _ifFalse != null)
            {
                var skipBranchLabel = sb.MakeLocalLabel();
                var ifTrueLabel = sb.MakeLocalLabel();

                sb.EmitOp(ifTrueLabel.OpBranchTrue);

                _ifFalse.BuildEnter(sb);
                _ifFalse.BuildGet(sb);
                _ifFalse.BuildExit(sb);

                sb.EmitOp(skipBranchLabel.OpJump);

                sb.PinLabel(ifTrueLabel);

                _ifTrue.BuildEnter(sb);
                _ifTrue.BuildGet(sb);
                _ifTrue.BuildExit(sb);

                sb.PinLabel(skipBranchLabel);
            }
            else if (_ifTrue != null && _ifFalse == null)
            {
                // With only a true branch, a branch-false op skips it. For example, a false
                // condition jumps straight to the pinned label.
                var skipBranchLabel = sb.MakeLocalLabel();

                sb.EmitOp(skipBranchLabel.OpBranchFalse);

                _ifTrue.BuildEnter(sb);
                _ifTrue.BuildGet(sb);
                _ifTrue.BuildExit(sb);

                sb.PinLabel(skipBranchLabel);
            }
            else if (_ifTrue == null && _ifFalse != null)
            {
                // With only a false branch, a branch-true op skips it, so the false code runs only
                // when the condition fails.
                var skipBranchLabel = sb.MakeLocalLabel();

                sb.EmitOp(skipBranchLabel.OpBranchTrue);

                _ifFalse.BuildEnter(sb);
                _ifFalse.BuildGet(sb);
                _ifFalse.BuildExit(sb);

                sb.PinLabel(skipBranchLabel);
            }
        }

        public new class Serializer : Serializer<IfSyntax>
        {
            public override IfSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new IfSyntax(
                    serializer.Read<TeakSyntax>("Condition"),
                    serializer.Read<TeakSyntax>("IfTrue"),
                    serializer.Read<TeakSyntax>("IfFalse"));
            }

            public override void SerializeConstructor(IfSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Condition", value._condition);
                serializer.Write("IfTrue", value._ifTrue);
                serializer.Write("IfFalse", value._ifFalse);
            }
        }
    }
}
