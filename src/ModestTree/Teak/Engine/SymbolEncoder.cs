/*
 * Turns a SymbolInfo tree into a flat SymbolReference and back. Encode writes a symbol's
 * AssemblyIndex, then recursively each of its template table entries, in pre-order. Decode walks
 * that array with a shared cursor: it reads one index, looks up the symbol's data in the runtime,
 * then reads TemplateTableLength nested entries. An index whose Assembly is "#" stands for an
 * entry of the caller-supplied root template table. TryDecode follows the same path but returns
 * null on any failure, where Decode throws or asserts.
 */
using System;
using System.Collections.Generic;
using ModestTree.Mellevo;

namespace ModestTree.Teak.Engine {
	public static class SymbolEncoder {

		/// <summary>
		/// An empty symbol encodes to null, and Decode maps a null reference back to
		/// SymbolInfo.Empty.
		/// </summary>
		public static SymbolReference Encode(SymbolInfo symbol) {
			if(symbol.IsEmpty)
				return null;
			var list = new List<SymbolIndex>();
			Encode(symbol, list);
			return new SymbolReference(list.ToArray());
		}

		/// <summary>
		/// A null sequence yields an empty array. Each empty symbol in the sequence becomes a null
		/// entry.
		/// </summary>
		public static SymbolReference[] Encode(IEnumerable<SymbolInfo> symbols) {
			var list = new List<SymbolReference>();
			if(symbols != null)
				foreach(var symbol in symbols)
					list.Add(Encode(symbol));
			return list.ToArray();
		}

		/// <summary>
		/// Pre-order flattening. A with table [B, C], where B has table [D], produces [A, B, D, C].
		/// Decoding depends on the looked-up data's TemplateTableLength equalling the
		/// TemplateTableCount used here.
		/// </summary>
		static void Encode(SymbolInfo symbol, List<SymbolIndex> data) {
			data.Add(symbol.AssemblyIndex);
			for(var j = 0; j < symbol.TemplateTableCount; ++j)
				Encode(symbol.GetTemplateTable(j), data);
		}

		// templateTable applies to this symbol *and its ancestors and descendents*
		//	also referred to as "root template table" below
		public static SymbolInfo Decode(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable) {
			// A null reference yields SymbolInfo.Empty. Otherwise the whole array must be
			// consumed; the assert catches trailing entries.
			if(reference == null)
				return SymbolInfo.Empty;
			int i = 0;
			var symbol = Decode(runtime, reference, templateTable, ref i);
			Assert.That(i == reference.Data.Length, "failed to decode all reference data");
			return symbol;
		}
		static SymbolInfo Decode(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable, ref int referenceIndex) {
			var index = reference.Data[referenceIndex++];
			if(index.Assembly == "#") { // see SymbolicCompilationLogging.cs
				// index.Label = SymbolInfo.Index in root template table
				int i = int.Parse(index.Label);
				var templateSymbol = templateTable[i];
					return templateSymbol;
				}
			var data = runtime.LookupData(index);
			// hack: type base symbols should have already registered by compile time
			data.CompilerInitialize?.Invoke();
			var table = DecodeTable(runtime, reference, templateTable, data.TemplateTableLength, ref referenceIndex);
			return new SymbolInfo(runtime, data, table);
		}
		static SymbolInfo[] DecodeTable(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable, int count, ref int referenceIndex) {
			if(count > 0) {
				var table = new SymbolInfo[count];
				for(int i = 0; i < count; ++i) 
					table[i] = Decode(runtime, reference, templateTable, ref referenceIndex);
				return table;
			}
			return _empty;
		}
		// templateTable applies to this symbol *and its ancestors and descendents*
		//	also referred to as "root template table" below
		public static SymbolInfo? TryDecode(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable) {
			// A null reference yields SymbolInfo.Empty, not null. A result is discarded if any
			// entries remain after decoding.
			if(reference == null)
				return SymbolInfo.Empty;
			int i = 0;
			var symbol = TryDecode(runtime, reference, templateTable, ref i);
			if(i != reference.Data.Length)
				symbol = null;
			return symbol;
		}
		static SymbolInfo? TryDecode(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable, ref int referenceIndex) {
			// The array ran out before the template tables were filled.
			if(referenceIndex >= reference.Data.Length)
				return null;
			var index = reference.Data[referenceIndex++];
			if(index.Assembly == "#") { // see SymbolicCompilationLogging.cs
				// index.Label = SymbolInfo.Index in root template table
				if(!int.TryParse(index.Label, out var i) || i < 0 || i >= templateTable.Length)
					return null;
				var templateSymbol = templateTable[i];
				return templateSymbol;
			}
			// An unknown index fails softly here, where Decode's LookupData is used instead.
			if(!runtime.TryLookupData(index, out var data))
				return null;
			// hack: type base symbols should have already registered by compile time
			data.CompilerInitialize?.Invoke();
			// The cursor has already advanced past this symbol's own index. The table consumes the
			// next TemplateTableLength subtrees.
			var table = TryDecodeTable(runtime, reference, templateTable, data.TemplateTableLength, ref referenceIndex);
			if(table == null)
				return null;
			return new SymbolInfo(runtime, data, table);
		}
		/// <summary>
		/// A count of zero or less returns the shared empty array. A failure in any entry makes the
		/// whole table null, which the caller propagates.
		/// </summary>
		static SymbolInfo[] TryDecodeTable(TeakRuntime runtime, SymbolReference reference, SymbolInfo[] templateTable, int count, ref int referenceIndex) {
			if(count > 0) {
				var table = new SymbolInfo[count];
				for(int i = 0; i < count; ++i) { 
					var term = TryDecode(runtime, reference, templateTable, ref referenceIndex);
					if(!term.HasValue)
						return null;
					table[i] = term.Value;
				}
				return table;
			}
			return _empty;
		}
		/// <summary>
		/// Shared result for symbols with no template table entries, used by both DecodeTable and
		/// TryDecodeTable.
		/// </summary>
		static readonly SymbolInfo[] _empty = new SymbolInfo[0];
	}
}
