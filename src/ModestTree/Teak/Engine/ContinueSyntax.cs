/*
 * Compiles a continue. It fetches the scoped label named "$continue", which ForSyntax opens around
 * its loop, then emits the optional unwind code and finally jumps to that label.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ContinueSyntax : TeakSyntax
    {
        readonly TeakSyntax _unwindSyntax;

        public ContinueSyntax(TeakSyntax unwindSyntax)
        {
            _unwindSyntax = unwindSyntax;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var continueLabel = sb.FindScopedLabel("$continue");

            // A null unwind syntax emits nothing here. Otherwise its code runs before the jump
            // leaves the current iteration.
            if (_unwindSyntax != null)
            {
                _unwindSyntax.BuildEnter(sb);
                _unwindSyntax.BuildGet(sb);
                _unwindSyntax.BuildExit(sb);
            }

            // In a for loop this lands on the advancer, so the next iteration still advances
            // before the condition is tested again.
            sb.EmitOp(continueLabel.OpJump);
        }

        public new class Serializer : Serializer<ContinueSyntax>
        {
            public override ContinueSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ContinueSyntax(
                    serializer.Read<TeakSyntax>("UnwindSyntax"));
            }

            public override void SerializeConstructor(ContinueSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("UnwindSyntax", value._unwindSyntax);
            }
        }
    }
}
