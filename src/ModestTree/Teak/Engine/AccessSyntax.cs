/*
 * Compiles a member access such as instance.member by handing the work to the codegen registered
 * for the referenced symbol. BuildEnter evaluates the optional instance onto the stack, pushes
 * that codegen onto the bytecode builder's codegen stack and lets it emit its own enter step.
 * BuildGet, BuildPeek and BuildSet then forward to whatever codegen is on top, and BuildExit lets
 * it finish before popping it. The calls must run as Enter, then Get, Peek or Set, then Exit, so
 * that sb.Codegen still refers to this access's codegen.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class AccessSyntax : TeakSyntax
    {
        readonly SymbolReference _reference;
        readonly TeakSyntax _instance;

        public AccessSyntax(SymbolReference reference, TeakSyntax instance)
        {
            _reference = reference;
            _instance = instance;
        }

        public override void BuildEnter(TeakBytecode sb)
        {
            // With no instance, nothing is evaluated before the codegen's enter step, so the
            // codegen runs with no receiver pushed by this node.
            if (_instance != null)
            {
                _instance.BuildEnter(sb);
                _instance.BuildGet(sb);
                _instance.BuildExit(sb);
            }

            sb.PushCodegen(_reference);
            sb.Codegen.BuildEnter(sb);
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.Codegen.BuildGet(sb);
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            sb.Codegen.BuildPeek(sb);
        }

        public override void BuildSet(TeakBytecode sb)
        {
            sb.Codegen.BuildSet(sb);
        }

        public override void BuildExit(TeakBytecode sb)
        {
            sb.Codegen.BuildExit(sb);
            sb.PopCodegen();
        }

        public class Serializer : Serializer<AccessSyntax>
        {
            public override AccessSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new AccessSyntax(
                    serializer.Read<SymbolReference>("Reference"),
                    serializer.Read<TeakSyntax>("Instance"));
            }

            public override void SerializeConstructor(AccessSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Reference", value._reference);
                serializer.Write("Instance", value._instance);
            }
        }
    }
}
