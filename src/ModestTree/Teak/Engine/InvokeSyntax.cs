/*
 * Compiles a method call in three phases that share a code generator pushed for the call's symbol
 * reference. BuildEnter evaluates the instance, pushes the generator and runs its enter step, then
 * evaluates the parameters in order and patches in default values. BuildGet either runs the
 * generator's get step or, for virtual calls, emits an op that dispatches on the receiver's
 * runtime Teak type. BuildExit runs the generator's exit step and pops it. The push in BuildEnter
 * and the pop in BuildExit pair up, so the three calls must happen in that order.
 */
using ModestTree.Mellevo;
using ModestTree.Util;


namespace ModestTree.Teak.Engine
{
    public class InvokeSyntax : TeakSyntax
    {
        readonly SymbolReference _reference;
        readonly bool _isVirtualInvoke;

        /// <summary>
        /// Optional receiver. When it is null, no code is built for it here.
        /// </summary>
        readonly TeakSyntax _instance;
        readonly TeakSyntax[] _parameters;
        readonly TeakSyntax[] _defaults;

        public InvokeSyntax(
            SymbolReference reference, bool isVirtualInvoke,
            TeakSyntax instance, TeakSyntax[] parameters, TeakSyntax[] defaults)
        {
            _reference = reference;
            _isVirtualInvoke = isVirtualInvoke;
            _instance = instance;
            _parameters = parameters;
            _defaults = defaults;
        }

        public override void BuildEnter(TeakBytecode sb)
        {
            if (_instance != null)
            {
                _instance.BuildEnter(sb);
                _instance.BuildGet(sb);
                _instance.BuildExit(sb);
            }

            sb.PushCodegen(_reference);
            sb.Codegen.BuildEnter(sb);

            if (_parameters != null)
            {
                for (int i = 0; i < _parameters.Length; ++i)
                {
                    if (_parameters[i] != null)
                    {
                        _parameters[i].BuildEnter(sb);
                        _parameters[i].BuildGet(sb);
                        _parameters[i].BuildExit(sb);
                    }
                }
            }

            if (_defaults != null)
            {
                for (int i = 0; i < _defaults.Length; ++i)
                {
                    if (_defaults[i] != null)
                    {
                        _defaults[i].BuildEnter(sb);
                        _defaults[i].BuildGet(sb);
                        _defaults[i].BuildExit(sb);

                        // Depth counts from the top of the stack after the default value is
                        // popped. With three defaults, index 0 maps to depth 2 and index 2 to
                        // depth 0. A per-iteration local is used because a lambda capturing the
                        // loop variable i would see its final value.
                        var capturedDepth = (_defaults.Length - 1) - i;
                        sb.EmitOp(vm => OpApplyDefault(vm, capturedDepth));
                    }
                }
            }
        }

        public override void BuildGet(TeakBytecode sb)
        {
            if (!_isVirtualInvoke)
            {
                sb.Codegen.BuildGet(sb);
                return;
            }

            var method = sb.Resolve(_reference);

            var parameterCount = _parameters != null ? _parameters.Length : 0;
            // The receiver is peeked at depth parameterCount, which is the parameter array's
            // length with null entries counted. For example, two parameters put the receiver at
            // depth 2.
            sb.EmitOp(vm => OpVirtualInvoke(vm, parameterCount, method.VirtualIndex));
        }

        public override void BuildExit(TeakBytecode sb)
        {
            sb.Codegen.BuildExit(sb);
            sb.PopCodegen();
        }

        static void OpVirtualInvoke(TeakVm vm, int depth, int virtualIndex)
        {
            // The method is chosen at run time by looking up the virtual slot in the receiver's
            // Teak type. Its runtime syntax is then evaluated directly on this VM.
            var type = vm.PeekSingleAt<ITeakObject>(depth).GetTeakType();
            var symbol = type.GetVirtualMethod(virtualIndex);
            var syntax = symbol.GetRuntimeSyntax(vm.Program);
            syntax.Evaluate(vm);
        }

        static void OpApplyDefault(TeakVm vm, int depth)
        {
            var value = vm.PopSingle();
            vm.ReplaceSingleAt(value, depth);
        }

        public new class Serializer : Serializer<InvokeSyntax>
        {
            public override InvokeSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new InvokeSyntax(
                    serializer.Read<SymbolReference>("Reference"),
                    serializer.Read<bool>("IsVirtualInvoke"),
                    serializer.Read<TeakSyntax>("Instance"),
                    serializer.Read<TeakSyntax[]>("Parameters"),
                    serializer.Read<TeakSyntax[]>("Defaults"));
            }

            public override void SerializeConstructor(InvokeSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Reference", value._reference);
                serializer.Write("IsVirtualInvoke", value._isVirtualInvoke);
                serializer.Write("Instance", value._instance);
                serializer.Write("Parameters", value._parameters);
                serializer.Write("Defaults", value._defaults);
            }
        }
    }
}
