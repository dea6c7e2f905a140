/*
 * Compiles the body of a script-defined constructor into bytecode with its own prologue and
 * epilogue. OpInitialize takes the arguments into a fresh local scope, creates the native object
 * backing the script type and makes it This. The field initializers of each type in the
 * inheritance chain then run, base type first, followed by the constructor body, and OpReturn
 * pushes the new object as the result. The Operations instance carries the resolved type and the
 * sizes from build time into those runtime ops.
 */
using System;
using System.Collections.Generic;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ScriptedConstructorSyntax : TeakSyntax
    {
        readonly SymbolReference _typeRef;
        readonly TeakSyntax _body;
        readonly int _parameterCount;
        readonly int _scopeSize;
        readonly bool _freeOnReturn;

        public ScriptedConstructorSyntax(
            SymbolReference typeRef, TeakSyntax body,
            int parameterCount, int scopeSize, bool freeOnReturn)
        {
            Assert.That(typeRef != null);
            Assert.That(body != null);
            _typeRef = typeRef;
            _body = body;
            _parameterCount = parameterCount;
            _scopeSize = scopeSize;
            _freeOnReturn = freeOnReturn;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var typeSymbol = sb.Resolve(_typeRef);
            // The type is resolved once here, and the Operations instance holds the result, so
            // each constructor call at run time skips the lookup.
            var operations = new Operations(typeSymbol, typeSymbol.GetSystemType(), _scopeSize, _parameterCount, _freeOnReturn);

            // Initialize
            sb.EmitOp(operations.OpInitialize);

            // Evaluate field initializers, from the most base type to the most derived.
            // Collect the type list.
            var types = new List<SymbolInfo>();
            // The walk ends at the empty symbol past the root type. For C deriving from B deriving
            // from A the list is [C, B, A], and the reverse loop below runs A's initializers, then
            // B's, then C's, so base fields are set before derived initializers run.
            for (var scan = typeSymbol; !scan.IsEmpty; scan = scan.GetBaseType())
            {
                types.Add(scan);
            }
            for (var i = types.Count - 1; i >= 0; --i)
            {
                var fi = types[i].Data.InstanceInitializer;
                if (fi != null)
                {
                    fi.BuildEnter(sb);
                    fi.BuildGet(sb);
                    fi.BuildExit(sb);
                }
            }

            // Invoke the constructor body.
            var labelReturn = sb.OpenScopedLabel("$return");
            _body.BuildEnter(sb);
            _body.BuildGet(sb);
            _body.BuildExit(sb);
            sb.PinLabel(labelReturn);
            sb.CloseScopedLabel(labelReturn);
            sb.EmitOp(operations.OpReturn);
        }

        class Operations
        {
            readonly SymbolInfo _type;
            readonly Type _systemType;
            readonly int _scopeSize;
            readonly int _parameterCount;
            readonly bool _freeOnReturn;

            public Operations(SymbolInfo type, Type systemType,
                              int scopeSize, int parameterCount, bool freeOnReturn)
            {
                _type = type;
                _systemType = systemType;
                _scopeSize = scopeSize;
                _parameterCount = parameterCount;
                _freeOnReturn = freeOnReturn;
            }

            public void OpInitialize(TeakVm vm)
            {
                vm.Locals = vm.PopScope(_scopeSize, _parameterCount);

                // The system type needs a public parameterless constructor and must implement
                // ITeakObject; otherwise Activator or the cast throws.
                var instance = (ITeakObject)Activator.CreateInstance(_systemType);
                instance.SetTeakType(vm.Program, _type);
                vm.This = instance;

                // EvalIndex is set only after the scope has been popped, so it records the eval
                // stack depth without the arguments.
                vm.EvalIndex = vm.EvalCount;
            }

            public void OpReturn(TeakVm vm)
            {
                // This is pushed before any freeing, so the result is already on the stack when
                // This is cleared below.
                vm.Push(vm.This);
                if (_freeOnReturn)
                {
                    vm.FreeObjectArray(vm.Locals);
                    vm.Locals = null;
                    vm.This = null;
                }
                vm.Return();
            }
        }

        public class Serializer : Serializer<ScriptedConstructorSyntax>
        {
            public override ScriptedConstructorSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ScriptedConstructorSyntax(serializer.Read<SymbolReference>("Type"),
                    serializer.Read<TeakSyntax>("Body"),
                    serializer.Read<int>("ParameterCount"),
                    serializer.Read<int>("ScopeSize"),
                    serializer.Read<bool>("FreeScopeOnReturn"));
            }

            public override void SerializeConstructor(ScriptedConstructorSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Type", value._typeRef);
                serializer.Write("Body", value._body);
                serializer.Write("ScopeSize", value._scopeSize);
                serializer.Write("ParameterCount", value._parameterCount);
                serializer.Write("FreeScopeOnReturn", value._freeOnReturn);
            }
        }
    }
}
