/*
 * Compiles an "as" style conversion: the value expression is evaluated onto the stack, the target
 * type is resolved at build time, and a runtime op replaces the value with itself if it fits that
 * type or with null otherwise. Script objects are checked against their script type, and other
 * objects against the resolved system type.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class AsSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;
        readonly SymbolReference _type;

        public AsSyntax(TeakSyntax value, SymbolReference type)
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

            var typeSymbol = sb.Resolve(_type);
            // Operations captures the resolved symbol and its system type once per build, so the
            // runtime op does no lookup.
            var operations = new Operations(typeSymbol, typeSymbol.GetSystemType());
            sb.EmitOp(operations.OpGet);
        }

        class Operations
        {
            readonly SymbolInfo _type;
            readonly Type _systemType;

            public Operations(SymbolInfo type, Type systemType)
            {
                _type = type;
                _systemType = systemType;
            }

            /// <summary>
            /// A null input yields null without any type check. A System.String value is kept when
            /// the system type is object, and becomes null when the system type is int.
            /// </summary>
            public void OpGet(TeakVm vm)
            {
                var value = vm.PopSingle();
                if (value == null)
                {
                    vm.Push(null);
                    return;
                }

                var valueObject = value as ITeakObject;
                if (valueObject != null)
                {
                    vm.Push(_type.IsAssignableFrom(valueObject.GetTeakType()) ? value : null);
                    return;
                }

                vm.Push(_systemType.IsAssignableFrom(value.GetType()) ? value : null);
            }
        }


        public class Serializer : Serializer<AsSyntax>
        {
            public override AsSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new AsSyntax(
                    serializer.Read<TeakSyntax>("Value"),
                    serializer.Read<SymbolReference>("Type"));
            }

            public override void SerializeConstructor(AsSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
                serializer.Write("Type", value._type);
            }
        }
    }
}
