/*
 * Compiles a script-level error: reading, writing or peeking the expression all emit code that
 * throws a System.Exception when executed, not when built. With no message expression the thrown
 * message is fixed. Otherwise the message expression is evaluated first and its value becomes the
 * exception text.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class RuntimeErrorSyntax : TeakSyntax
    {
        readonly TeakSyntax _message;

        public RuntimeErrorSyntax(TeakSyntax message)
        {
            _message = message;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            if (_message == null)
            {
                sb.EmitOp(ThrowVoid);
                return;
            }

            _message.BuildEnter(sb);
            _message.BuildGet(sb);
            _message.BuildExit(sb);

            sb.EmitOp(ThrowValue);
        }

        public override void BuildSet(TeakBytecode sb)
        {
            BuildGet(sb);
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            BuildGet(sb);
        }

        static void ThrowVoid(TeakVm vm)
        {
            throw new Exception("undefined error");
        }

        static void ThrowValue(TeakVm vm)
        {
            var result = vm.PopSingle();
            // The popped value's ToString supplies the text. A message that evaluates to null
            // falls back to the same text as having no message at all.
            throw new Exception(result == null ? "undefined error" : result.ToString());
        }

        public class Serializer : Serializer<RuntimeErrorSyntax>
        {
            public override RuntimeErrorSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new RuntimeErrorSyntax(serializer.Read<TeakSyntax>("Message"));
            }

            public override void SerializeConstructor(RuntimeErrorSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Message", value._message);
            }
        }
    }
}
