/*
 * Marks a jump target. It fetches the label for its identifier and pins it at the current position
 * in the bytecode. GotoSyntax fetches labels through the same FindLazyLabel call by identifier.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class LabelSyntax : TeakSyntax
    {
        readonly string _identifier;

        public LabelSyntax(string identifier)
        {
            _identifier = identifier;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // This step emits no op itself; pinning only fixes where jumps to this label land.
            var label = sb.FindLazyLabel(_identifier);
            sb.PinLabel(label);
        }

        public new class Serializer : Serializer<LabelSyntax>
        {
            public override LabelSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new LabelSyntax(
                    serializer.Read<string>("Identifier"));
            }

            public override void SerializeConstructor(LabelSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Identifier", value._identifier);
            }
        }
    }
}
