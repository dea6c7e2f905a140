/*
 * Turns an array-construction symbol into a VM op that builds the array at run time. GetSyntax
 * takes the element type from the symbol's first template and pairs it with the stored rank in a
 * Syntax. When the VM runs the op that Syntax.BuildGet emits, the op pops the lengths off the eval
 * stack and pushes the new array. The nested Serializer persists the rank under the "Dimensions"
 * key.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ArrayConstructorCodegen : TeakCodegen
    {
        private readonly int _dimensions;

        public ArrayConstructorCodegen(int dimensions)
        {
            _dimensions = dimensions;
        }

        public override TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo symbol)
        {
            // If the first template does not resolve to a runtime type, GetSyntax returns an
            // InvalidSyntax with a message instead of throwing.
            var elementType = symbol.GetTemplateTable(0).GetSystemType();
            return elementType != null
                ? new Syntax(elementType, _dimensions)
                : new InvalidSyntax(null, $"failed to get system member for '{symbol}'");
        }

        public class Syntax : TeakSyntax
        {
            private readonly Type _elementType;
            private readonly int _dimensions;

            public Syntax(Type elementType, int dimensions)
            {
                _elementType = elementType;
                _dimensions = dimensions;
            }

            public override void BuildGet(TeakBytecode sb)
            {
                // Rank 1 pops a single boxed int and skips the index-array pool. Every other rank
                // goes through the pooled path that handles several lengths.
                if (_dimensions == 1)
                    sb.EmitOp(OpCreateArraySingle);
                else
                    sb.EmitOp(OpCreateArrayMulti);
            }

            private void OpCreateArraySingle(TeakVm vm)
            {
                var size = vm.PopSingle<int>();
                vm.Push(Array.CreateInstance(_elementType, size));
            }

            private void OpCreateArrayMulti(TeakVm vm)
            {
                // Lengths come out in push order, so the first value pushed is the length of
                // dimension 0. For example, pushing 2 and then 3 with rank 2 gives a 2x3 array.
                var sizes = vm.PopIndexCount(_dimensions);
                vm.Push(Array.CreateInstance(_elementType, sizes));
                // The pooled lengths array is handed back once the new array exists.
                vm.FreeIndexArray(sizes);
            }
        }

        public class Serializer : Serializer<ArrayConstructorCodegen>
        {
            public override ArrayConstructorCodegen DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new ArrayConstructorCodegen(
                    serializer.Read<int>("Dimensions", false));
            }
            public override void SerializeConstructor(ArrayConstructorCodegen value, ISerializationWriter serializer)
            {
                serializer.Write("Dimensions", value._dimensions);
            }
        }
    }
}
