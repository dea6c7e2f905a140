/*
 * Wraps a syntax node with the source it came from. BuildEnter pushes the source on the bytecode
 * builder before the inner node enters, and BuildExit pops it after the inner node exits.
 * Everything emitted in between, including the Get, Set or Peek step, is therefore built while
 * that source is current. Otherwise the wrapper forwards each step unchanged to the inner node.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class SourceSyntax : TeakSyntax
    {
        readonly ISource _source;
        readonly TeakSyntax _syntax;

        public SourceSyntax(ISource source, TeakSyntax syntax)
        {
            _source = source;
            _syntax = syntax;
        }

        public ISource Source
        {
            get { return _source; }
        }

        public override void BuildEnter(TeakBytecode sb)
        {
            sb.PushSource(_source);
            // A null inner syntax is allowed: the source is still pushed and popped, and the
            // access steps emit nothing.
            if (_syntax != null)
            {
                _syntax.BuildEnter(sb);
            }
        }

        public override void BuildExit(TeakBytecode sb)
        {
            if (_syntax != null)
            {
                _syntax.BuildExit(sb);
            }

            // Popping last keeps the push and pop balanced around any pushes the inner node makes.
            sb.PopSource();
        }

        public override void BuildGet(TeakBytecode sb)
        {
            if (_syntax != null)
            {
                _syntax.BuildGet(sb);
            }
        }

        public override void BuildSet(TeakBytecode sb)
        {
            if (_syntax != null)
            {
                _syntax.BuildSet(sb);
            }
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            if (_syntax != null)
            {
                _syntax.BuildPeek(sb);
            }
        }

        public class Serializer : Serializer<SourceSyntax>
        {
            public override SourceSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new SourceSyntax(
                    serializer.Read<ISource>("Source"),
                    serializer.Read<TeakSyntax>("Syntax"));
            }

            public override void SerializeConstructor(SourceSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Source", value._source);
                serializer.Write("Syntax", value._syntax);
            }
        }
    }
}
