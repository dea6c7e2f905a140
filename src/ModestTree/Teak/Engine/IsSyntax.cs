/*
 * Compiles a type test. The value is evaluated, the target type symbol is resolved once at build
 * time, and an op bound to that symbol replaces the value on the stack with a boolean. Symbols of
 * class TeakType are tested against the value's Teak type; all other symbols are tested against
 * its .NET runtime type.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class IsSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;
        readonly SymbolReference _type;

        public IsSyntax(
            TeakSyntax value, SymbolReference type)
        {
            Assert.That(value != null);
            Assert.That(type != null);

            _value = value;
            _type = type;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            _value.BuildEnter(sb);
            _value.BuildGet(sb);
            _value.BuildExit(sb);

            var symbol = sb.Resolve(_type);
            // Operations holds the resolved symbol and its system type, so the emitted op does no
            // lookup when it runs.
            var ops = new Operations(symbol, symbol.GetSystemType());

            if (symbol.SymbolClass == SymbolClasses.TeakType)
            {
                sb.EmitOp(ops.OpGetTeak);
            }
            else
            {
                sb.EmitOp(ops.OpGetSystem);
            }
        }

        class Operations
        {
            readonly SymbolInfo _type;
            readonly System.Type _systemType;

            public Operations(SymbolInfo type, System.Type systemType)
            {
                _type = type;
                _systemType = systemType;
            }

            public void OpGetTeak(TeakVm vm)
            {
                // Values that are not ITeakObject, including null, test false against a Teak type.
                var value = vm.PopSingle() as ITeakObject;

                if (value == null)
                {
                    vm.Push(false);
                    return;
                }

                vm.Push(_type.IsAssignableFrom(value.GetTeakType()));
            }

            public void OpGetSystem(TeakVm vm)
            {
                var value = vm.PopSingle();

                // Null tests false, since it has no runtime type to compare.
                if (value == null)
                {
                    vm.Push(false);
                    return;
                }

                // IsAssignableFrom accepts the exact type and its subtypes. For example, a string
                // value tests true against object.
                vm.Push(_systemType.IsAssignableFrom(value.GetType()));
            }
        }

        public new class Serializer : Serializer<IsSyntax>
        {
            public override IsSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new IsSyntax(
                    serializer.Read<TeakSyntax>("Value"),
                    serializer.Read<SymbolReference>("Type"));
            }

            public override void SerializeConstructor(IsSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
                serializer.Write("Type", value._type);
            }
        }
    }
}
