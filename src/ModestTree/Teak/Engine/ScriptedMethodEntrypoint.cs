/*
 * Compiles a script method into callable bytecode, with a prologue and an epilogue around its
 * body. OpInitialize moves the arguments into a new local scope, takes the receiver for instance
 * methods, and records the eval base. The body follows inside a scoped "$return" label so an early
 * return lands just before OpReturn, which hands control back to the caller.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ScriptedMethodEntrypoint : TeakSyntax
    {
        readonly TeakSyntax _body;
        readonly bool _isStatic;
        readonly int _parameterCount;
        readonly int _scopeSize;
        readonly bool _freeScopeOnReturn;

        public ScriptedMethodEntrypoint(
            TeakSyntax body, bool isStatic, int parameterCount, int scopeSize, bool freeScopeOnReturn)
        {
            Assert.That(body != null);
            _body = body;
            _isStatic = isStatic;
            _parameterCount = parameterCount;
            _scopeSize = scopeSize;
            _freeScopeOnReturn = freeScopeOnReturn;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpInitialize);

            // Opened before the body, so jumps to "$return" inside it resolve to the position
            // pinned right after the body.
            var labelReturn = sb.OpenScopedLabel("$return");
            _body.BuildEnter(sb);
            _body.BuildGet(sb);
            _body.BuildExit(sb);
            sb.PinLabel(labelReturn);
            sb.CloseScopedLabel(labelReturn);

            sb.EmitOp(OpReturn);
        }

        void OpInitialize(TeakVm vm)
        {
            // The scope is popped before the receiver, so the caller must push the instance first
            // and the arguments after it.
            vm.Locals = vm.PopScope(_scopeSize, _parameterCount);

            if (!_isStatic)
            {
                // This is a method.  There should be an instance above the scope on the stack.
                vm.This = vm.PopSingle();
            }

            // Recorded only after the scope and any receiver have been popped, so it reflects the
            // stack without them.
            vm.EvalIndex = vm.EvalCount;
        }

        void OpReturn(TeakVm vm)
        {
            vm.Return();
        }

        public class Serializer : Serializer<ScriptedMethodEntrypoint>
        {
            public override ScriptedMethodEntrypoint DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ScriptedMethodEntrypoint(
                    serializer.Read<TeakSyntax>("Body"),
                    serializer.Read<bool>("IsStatic"),
                    serializer.Read<int>("ParameterCount"),
                    serializer.Read<int>("ScopeSize"),
                    serializer.Read<bool>("FreeScopeOnReturn"));
            }

            public override void SerializeConstructor(ScriptedMethodEntrypoint value, ISerializationWriter serializer)
            {
                serializer.Write("Body", value._body);
                serializer.Write("IsStatic", value._isStatic);
                serializer.Write("ParameterCount", value._parameterCount);
                serializer.Write("ScopeSize", value._scopeSize);
                serializer.Write("FreeScopeOnReturn", value._freeScopeOnReturn);
            }
        }
    }
}
