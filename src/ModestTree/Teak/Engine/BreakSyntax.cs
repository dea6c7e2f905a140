/*
 * Compiles a break. It fetches the scoped label named "$break", which ForSyntax opens around its
 * loop, then emits the optional unwind code and finally jumps to that label.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class BreakSyntax : TeakSyntax
    {
        readonly TeakSyntax _unwindSyntax;

        public BreakSyntax(TeakSyntax unwindSyntax)
        {
            _unwindSyntax = unwindSyntax;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var breakLabel = sb.FindScopedLabel("$break");

            // Unwind code is optional. When present it is emitted ahead of the jump, so it runs
            // before control leaves the loop.
            if (_unwindSyntax != null)
            {
                _unwindSyntax.BuildEnter(sb);
                _unwindSyntax.BuildGet(sb);
                _unwindSyntax.BuildExit(sb);
            }

            // In a for loop this lands where ForSyntax pins its break label, just past the jump
            // back to continue.
            sb.EmitOp(breakLabel.OpJump);
        }

        public new class Serializer : Serializer<BreakSyntax>
        {
            public override BreakSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new BreakSyntax(
                    serializer.Read<TeakSyntax>("UnwindSyntax"));
            }

            public override void SerializeConstructor(BreakSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("UnwindSyntax", value._unwindSyntax);
            }
        }
    }
}
