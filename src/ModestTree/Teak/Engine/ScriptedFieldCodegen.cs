/*
 * Provides field access for script-defined types. GetSyntax wraps a field symbol in a Syntax whose
 * Build methods choose between two storage schemes. Static fields live in the program's statics
 * table under the field's string form, and instance fields live in the object's field slots at the
 * field's virtual index. Each access kind emits a runtime op that reads, writes, or reads without
 * consuming the receiver.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ScriptedFieldCodegen : TeakCodegen
    {
        public override TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo symbol)
        {
            return new Syntax(symbol);
        }

        public class Syntax : TeakSyntax
        {
            readonly SymbolInfo _field;
            /// <summary>
            /// Set only for static fields; the instance ops never read it.
            /// </summary>
            readonly string _vmLabel;

            public Syntax(SymbolInfo field)
            {
                _field = field;

                if (field.IsStatic)
                {
                    // Cache the vm label of the static field once, rather than computing it on every access.
                    _vmLabel = field.ToString();
                }
            }

            public override void BuildGet(TeakBytecode sb)
            {
                if (_field.IsStatic)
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
                if (_field.IsStatic)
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
                if (_field.IsStatic)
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
                // Pops the receiver and pushes the field value in its place.
                var value = vm.PopSingle<ITeakObject>().GetTeakField(_field.VirtualIndex);
                vm.Push(value);
            }

            /// <summary>
            /// The value is on top with the receiver beneath it: for obj.x = 5 the stack holds obj
            /// then 5, so 5 is popped first and obj second. Nothing is pushed back.
            /// </summary>
            public void OpSetInstance(TeakVm vm)
            {
                var value = vm.PopSingle();
                vm.PopSingle<ITeakObject>().SetTeakField(_field.VirtualIndex, value);
            }

            /// <summary>
            /// Leaves the receiver in place and pushes the value above it, so a following set can
            /// reuse the same receiver, as in obj.x += 1.
            /// </summary>
            public void OpPeekInstance(TeakVm vm)
            {
                var value = vm.PeekSingle<ITeakObject>().GetTeakField(_field.VirtualIndex);
                vm.Push(value);
            }

            public void OpGetStatic(TeakVm vm)
            {
                object value;
                // An unset static logs a warning and still pushes whatever the failed lookup
                // produced.
                if (!vm.Program.StaticsTable.TryGetValue(_vmLabel, out value))
                {
                    Log.Warn("static variable {0} not initialized", _vmLabel);
                }
                vm.Push(value);
            }

            public void OpSetStatic(TeakVm vm)
            {
                var value = vm.PopSingle();
                // Assignment adds the key if it is missing, which is how a static becomes
                // initialized the first time.
                vm.Program.StaticsTable[_vmLabel] = value;
            }

            public void OpPeekStatic(TeakVm vm)
            {
                object value;
                if (!vm.Program.StaticsTable.TryGetValue(_vmLabel, out value))
                {
                    Log.Warn("static variable {0} not initialized", _vmLabel);
                }
                vm.Push(value);
            }
        }

        /// <summary>
        /// The codegen has no state, so deserializing just creates a new instance and the backlink
        /// steps do nothing.
        /// </summary>
        public class Serializer : Serializer<ScriptedFieldCodegen>
        {
            public override ScriptedFieldCodegen DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ScriptedFieldCodegen();
            }

            public override void DeserializeBacklinks(ScriptedFieldCodegen value, int version, ISerializationReader serializer)
            {
                // Nothing to do here
            }

            public override void SerializeBacklinks(ScriptedFieldCodegen value, ISerializationWriter serializer)
            {
                // Nothing to do here
            }
        }
    }
}
