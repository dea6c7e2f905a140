/*
 * Compiles a typeof-style expression: the referenced type is resolved when bytecode is built, and
 * the emitted op pushes that same resolved symbol each time it runs. The value pushed is the
 * script symbol, not a System.Type.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class TypeOfSyntax : TeakSyntax
    {
        readonly SymbolReference _typeReference;

        public TypeOfSyntax(SymbolReference typeReference)
        {
            _typeReference = typeReference;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // Resolution happens once per build, and the lambda captures the result.
            var typeSymbol = sb.Resolve(_typeReference);
            sb.EmitOp(
                vm =>
                {
                    vm.Push(typeSymbol);
                });
        }

        public class Serializer : Serializer<TypeOfSyntax>
        {
            public override TypeOfSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new TypeOfSyntax(serializer.Read<SymbolReference>("TypeReference"));
            }

            public override void SerializeConstructor(TypeOfSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("TypeReference", value._typeReference);
            }
        }
    }
}
