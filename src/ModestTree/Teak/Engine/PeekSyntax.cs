/*
 * Emits the peek code of a referenced symbol's codegen syntax in place of a get. Deserialization
 * first creates an empty instance through the private constructor. It fills in the symbol later,
 * in DeserializeBacklinks.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class PeekSyntax : TeakSyntax
	{
		SymbolReference _symbolReference;

		public PeekSyntax(
			SymbolReference symbolReference)
		{
			Assert.That(symbolReference != null);
			_symbolReference = symbolReference;
		}

		PeekSyntax()
		{
		}

		public override void BuildGet(
			TeakBytecode sb)
		{
			// The referenced syntax is looked up each time BuildGet runs, not cached.
			sb.GetCodegenSyntax(_symbolReference).BuildPeek(sb);
		}

		// serialization

		public class Serializer : Serializer<PeekSyntax>
		{
			public override PeekSyntax DeserializeConstructor(
				int version,
				ISerializationReader serializer)
			{
				return new PeekSyntax();
			}

			public override void DeserializeBacklinks(
				PeekSyntax value,
				int version,
				ISerializationReader reader)
			{
				value._symbolReference = reader.Read<SymbolReference>("Symbol");
				// This check restores the non-null rule that the public constructor enforces.
				Assert.That(value._symbolReference != null);
			}

			public override void SerializeBacklinks(
				PeekSyntax value,
				ISerializationWriter writer)
			{
				writer.Write("Symbol", value._symbolReference);
			}
		}
	}
}
