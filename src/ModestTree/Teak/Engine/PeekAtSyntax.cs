/*
 * Pushes a copy of the stack value at a fixed depth without removing it, so each run grows the
 * stack by one. The depth is the only state and the only serialized field.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class PeekAtSyntax : TeakSyntax
	{
		readonly int _depth;

		public PeekAtSyntax(
			int evalDepth)
		{
			_depth = evalDepth;
		}

		public override void BuildGet(
			TeakBytecode sb)
		{
			sb.EmitOp(OpGet);
		}

		void OpGet(
			TeakVm vm)
		{
			var value = vm.PeekSingleAt(_depth);
			vm.Push(value);
		}

		// serialization

		public class Serializer : Serializer<PeekAtSyntax>
		{
			public override void SerializeConstructor(
				PeekAtSyntax value,
				ISerializationWriter writer)
			{
				writer.Write("Depth", value._depth);
			}

			public override PeekAtSyntax DeserializeConstructor(
				int version,
				ISerializationReader reader)
			{
				var depth = reader.Read<int>("Depth");
				return new PeekAtSyntax(depth);
			}
		}
	}
}
