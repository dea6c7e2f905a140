/*
 * Code generator that hands back the same syntax instance for every request, ignoring the runtime
 * and symbol it is given; that one syntax is the only state its serializer writes and reads.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ConstantCodegen : TeakCodegen
	{
		readonly TeakSyntax _syntax;
		
		public ConstantCodegen(TeakSyntax syntax)
		{
			_syntax = syntax;
		}

		public override TeakSyntax GetSyntax(
			TeakRuntime runtime,
			SymbolInfo symbol)
		{
			return _syntax;
		}

		public class Serializer : Serializer<ConstantCodegen>
		{
			public override ConstantCodegen DeserializeConstructor(
                int version, ISerializationReader reader)
			{
				return new ConstantCodegen(
                    reader.Read<TeakSyntax>("Syntax"));
			}

			public override void SerializeConstructor(
				ConstantCodegen value, ISerializationWriter writer)
			{
				writer.Write("Syntax", value._syntax);
			}
		}
	}
}
