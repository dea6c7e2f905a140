/*
 * Compiles a sequence of statements by building each one completely (enter, get, exit) before the
 * next, so their code runs in array order.
 */
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class BlockSyntax : TeakSyntax
    {
        readonly TeakSyntax[] _statements;

        public BlockSyntax(TeakSyntax[] statements)
        {
            // Every element must be non-null. An empty array is allowed and emits no code from
            // BuildGet.
            Assert.That(statements.All(cur => cur != null));
            _statements = statements;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // Statements are never interleaved: each one's full enter, get and exit triple is
            // emitted before the next begins.
            for (int i = 0; i < _statements.Length; ++i)
            {
                _statements[i].BuildEnter(sb);
                _statements[i].BuildGet(sb);
                _statements[i].BuildExit(sb);
            }
        }

        public new class Serializer : Serializer<BlockSyntax>
        {
            public override BlockSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new BlockSyntax(
                    serializer.Read<TeakSyntax[]>("Statements"));
            }

            public override void SerializeConstructor(BlockSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Statements", value._statements);
            }
        }
    }
}
