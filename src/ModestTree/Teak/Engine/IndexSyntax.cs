/*
 * Compiles an indexed access such as instance[a, b] through the codegen of the referenced indexer
 * symbol. BuildEnter evaluates the optional instance, pushes and enters the codegen, then
 * evaluates every index argument from left to right. Get, Peek and Set forward to that codegen,
 * and BuildExit finishes and pops it, so the calls must run as Enter, then one access, then Exit.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class IndexSyntax : TeakSyntax
    {
        readonly SymbolReference _reference;
        readonly TeakSyntax _instance;
        readonly TeakSyntax[] _parameters;

        public IndexSyntax(SymbolReference reference, TeakSyntax instance, params TeakSyntax[] parameters)
        {
            _reference = reference;
            _instance = instance;
            _parameters = parameters;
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

            // The arguments are emitted after the codegen's enter step, so for x[i, j] the stack
            // holds x, then anything that step pushes, then i, then j. An empty array adds
            // nothing, but _parameters itself must not be null because its Length is read.
            for (var i = 0; i < _parameters.Length; ++i)
            {
                _parameters[i].BuildEnter(sb);
                _parameters[i].BuildGet(sb);
                _parameters[i].BuildExit(sb);
            }
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            sb.Codegen.BuildPeek(sb);
        }

        public override void BuildSet(TeakBytecode sb)
        {
            sb.Codegen.BuildSet(sb);
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.Codegen.BuildGet(sb);
        }

        public override void BuildExit(TeakBytecode sb)
        {
            sb.Codegen.BuildExit(sb);
            sb.PopCodegen();
        }

        public class Serializer : Serializer<IndexSyntax>
        {
            public override IndexSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new IndexSyntax(
                    serializer.Read<SymbolReference>("Reference"),
                    serializer.Read<TeakSyntax>("Instance"),
                    serializer.Read<TeakSyntax[]>("Parameters"));
            }

            public override void SerializeConstructor(IndexSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Reference", value._reference);
                serializer.Write("Instance", value._instance);
                serializer.Write("Parameters", value._parameters);
            }
        }
    }
}
