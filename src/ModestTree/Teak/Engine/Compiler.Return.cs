/*
 * Emits a return statement: builds the optional return value, then the optional unwind syntax,
 * then jumps to the innermost "$return" scoped label opened by an enclosing construct.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ReturnSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;
        readonly TeakSyntax _unwindSyntax;

        public ReturnSyntax(TeakSyntax value, TeakSyntax unwindSyntax)
        {
            _value = value;
            _unwindSyntax = unwindSyntax;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // A null value means a bare return; no value code is emitted.
            if (_value != null)
            {
                _value.BuildEnter(sb);
                _value.BuildGet(sb);
                _value.BuildExit(sb);
            }

            // This runs after the value code, so anything it emits executes after the return value
            // has been computed and before the jump.
            if (_unwindSyntax != null)
            {
                _unwindSyntax.BuildEnter(sb);
                _unwindSyntax.BuildGet(sb);
                _unwindSyntax.BuildExit(sb);
            }

            // The lookup happens at build time, so it resolves to whichever "$return" scope
            // encloses this statement when it is built.
            var returnLabel = sb.FindScopedLabel("$return");
            sb.EmitOp(returnLabel.OpJump);
        }

#region Serialization

        public new class Serializer : Serializer<ReturnSyntax>
        {
            public override ReturnSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                return new ReturnSyntax(
                    serializer.Read<TeakSyntax>("Value"),
                    serializer.Read<TeakSyntax>("UnwindSyntax"));
            }

            public override void SerializeConstructor(
                ReturnSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
                serializer.Write("UnwindSyntax", value._unwindSyntax);
            }
        }

#endregion
    }
}
