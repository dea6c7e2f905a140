/*
 * Compiles a goto. It fetches a label by identifier through FindLazyLabel, the same lookup
 * LabelSyntax uses before pinning, then emits the optional unwind code and finally an
 * unconditional jump to that label.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class GotoSyntax : TeakSyntax
    {
        /// <summary>
        /// The identifier is passed unchanged to FindLazyLabel and serialized as is, with no scope
        /// prefix such as "$break".
        /// </summary>
        readonly string _identifier;
        readonly TeakSyntax _unwindSyntax;

        public GotoSyntax(string identifier, TeakSyntax unwindSyntax)
        {
            _identifier = identifier;
            _unwindSyntax = unwindSyntax;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var label = sb.FindLazyLabel(_identifier);

            // Unwind code, when present, is emitted ahead of the jump, so it runs before control
            // transfers.
            if (_unwindSyntax != null)
            {
                _unwindSyntax.BuildEnter(sb);
                _unwindSyntax.BuildGet(sb);
                _unwindSyntax.BuildExit(sb);
            }

            sb.EmitOp(label.OpJump);
        }

        public new class Serializer : Serializer<GotoSyntax>
        {
            public override GotoSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new GotoSyntax(
                    serializer.Read<string>("Identifier"),
                    serializer.Read<TeakSyntax>("UnwindSyntax"));
            }

            public override void SerializeConstructor(GotoSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Identifier", value._identifier);
                serializer.Write("UnwindSyntax", value._unwindSyntax);
            }
        }
    }
}
