/*
 * Provides property access for script-defined types by calling compiled accessor bytecode.
 * GetSyntax fetches the getter and the setter from the runtime once. The syntax then emits ops
 * that run the getter for reads and the setter for writes through CallImmediate, leaving argument
 * handling to that bytecode. Static and instance forms emit different ops, but only the peek case
 * behaves differently.
 */
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ScriptedPropertyCodegen : TeakCodegen
    {
        public override TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo symbol)
        {
            var getter = runtime.GetPropertyGetter(symbol);
            var setter = runtime.GetPropertySetter(symbol);
            return new ScriptedPropertySyntax(symbol, getter, setter);
        }

        public class ScriptedPropertySyntax : TeakSyntax
        {
            readonly SymbolInfo _property;
            readonly TeakBytecode _getter;
            readonly TeakBytecode _setter;

            public ScriptedPropertySyntax(SymbolInfo propertyReference, TeakBytecode getter, TeakBytecode setter)
            {
                _property = propertyReference;
                _getter = getter;
                _setter = setter;
            }

            public override void BuildGet(TeakBytecode sb)
            {
                if (_property.IsStatic)
                {
                    sb.EmitOp(OpGetStatic);
                }
                else
                {
                    sb.EmitOp(OpGetInstance);
                }
            }

            public override void BuildSet(TeakBytecode sb)
            {
                if (_property.IsStatic)
                {
                    sb.EmitOp(OpSetStatic);
                }
                else
                {
                    sb.EmitOp(OpSetInstance);
                }
            }

            public override void BuildPeek(TeakBytecode sb)
            {
                if (_property.IsStatic)
                {
                    sb.EmitOp(OpPeekStatic);
                }
                else
                {
                    sb.EmitOp(OpPeekInstance);
                }
            }

            public void OpGetInstance(TeakVm vm)
            {
                // Evaluate the get functor for the property
                vm.CallImmediate(_getter);
            }

            public void OpSetInstance(TeakVm vm)
            {
                // Evaluate the set functor for the property
                vm.CallImmediate(_setter);
            }

            /// <summary>
            /// A peek must leave the receiver for a following set, as in obj.P += 1. With obj on
            /// the stack, the copy makes it obj, obj; if the getter consumes the top copy and
            /// pushes the value, the stack ends as obj, value, ready for the setter.
            /// </summary>
            public void OpPeekInstance(TeakVm vm)
            {
                // Duplicate the instance on the stack (it's used along both paths)
                vm.Push(vm.PeekSingle());

                // Evaluate the get functor for the property
                vm.CallImmediate(_getter);
            }

            public void OpGetStatic(TeakVm vm)
            {
                // Evaluate the get functor for the property
                vm.CallImmediate(_getter);
            }

            public void OpSetStatic(TeakVm vm)
            {
                // Evaluate the set functor for the property
                vm.CallImmediate(_setter);
            }

            /// <summary>
            /// A static property has no receiver to keep, so peeking is the same call as a plain
            /// get.
            /// </summary>
            public void OpPeekStatic(TeakVm vm)
            {
                // Evaluate the get functor for the property
                vm.CallImmediate(_getter);
            }
        }

        /// <summary>
        /// The codegen keeps no state, so deserializing creates a fresh instance and serializing
        /// writes nothing.
        /// </summary>
        public class Serializer : Serializer<ScriptedPropertyCodegen>
        {
            public override ScriptedPropertyCodegen DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ScriptedPropertyCodegen();
            }

            public override void SerializeConstructor(ScriptedPropertyCodegen value, ISerializationWriter serializer)
            {
                // Nothing to do here really
            }
        }
    }
}
