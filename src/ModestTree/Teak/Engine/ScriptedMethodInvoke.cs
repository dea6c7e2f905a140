/*
 * Emits calls to script methods. GetSyntax asks the runtime for the method's invoker bytecode
 * once, when the syntax is created. The resulting Syntax emits an op that runs that bytecode
 * immediately through the VM, and Evaluate performs the same call directly on a VM without
 * emitting anything. The op pushes nothing itself, so any arguments and receiver the callee reads
 * have to be on the stack already.
 */
using UniRx;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ScriptedMethodInvoke : TeakCodegen
    {
        public override TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo symbol)
        {
            var self = runtime.GetMethodInvoker(symbol);
            return new Syntax(symbol, self);
        }

        public class Syntax : TeakSyntax
        {
            readonly SymbolInfo _method;
            readonly TeakBytecode _bytecode;

            public Syntax(SymbolInfo method, TeakBytecode bytecode)
            {
                _method = method;
                _bytecode = bytecode;
            }

            public override void BuildGet(TeakBytecode sb)
            {
                sb.EmitOp(OpGet);
            }

            public override void Evaluate(TeakVm vm)
            {
                OpGet(vm);
            }

            void OpGet(TeakVm vm)
            {
                vm.CallImmediate(_bytecode);
            }
        }

        public class Serializer : Serializer<ScriptedMethodInvoke>
        {
            public override ScriptedMethodInvoke DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ScriptedMethodInvoke();
            }

            public override void SerializeConstructor(ScriptedMethodInvoke value, ISerializationWriter serializer)
            {
                // Nothing to worry about here
            }
        }
    }
}
