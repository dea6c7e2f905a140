/*
 * Compiles array element access into bytecode. Each Build method emits a single-index op or a
 * multi-index op, chosen by the rank fixed at construction. Get pops the indexes and the array and
 * pushes the element. Set pops the value, then the indexes, then the array. Peek reads the same
 * operands without removing them and pushes the element above them. Multi-index ops borrow an
 * index array from the VM and return it with FreeIndexArray once the access is done. The nested
 * serializer stores only the rank.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ArrayIndexerSyntax : TeakSyntax
	{
		readonly int _dimensions;

		public ArrayIndexerSyntax (int dimensions)
		{
			// A rank must be at least 1; exactly 1 selects the single-index ops.
			Assert.That(dimensions > 0);
			_dimensions = dimensions;
		}

		public override void BuildGet (TeakBytecode sb)
		{
			if (_dimensions == 1)
			{
				sb.EmitOp(OpGetIndexArraySingle);
				return;
			}

			sb.EmitOp(OpGetIndexArrayMulti);
		}

		public override void BuildSet (TeakBytecode sb)
		{
			if (_dimensions == 1)
			{
				sb.EmitOp(OpSetIndexArraySingle);
				return;
			}

			sb.EmitOp(OpSetIndexArrayMulti);
		}

		public override void BuildPeek (TeakBytecode sb)
		{
			if (_dimensions == 1)
			{
				sb.EmitOp(OpPeekIndexArraySingle);
				return;
			}

			sb.EmitOp(OpPeekIndexArrayMulti);
		}

		void OpGetIndexArraySingle (TeakVm vm)
		{
			// The index is on top and the array below it, so the array must have been pushed
			// first.
			var index = vm.PopSingle<int>();
			var array = vm.PopSingle<Array>();
			vm.Push(array.GetValue(index));
		}

		void OpGetIndexArrayMulti (TeakVm vm)
		{
			// PopIndexCount yields _dimensions indexes as an int array that is handed back through
			// FreeIndexArray after the read.
			var indexes = vm.PopIndexCount(_dimensions);
			var array = vm.PopSingle<Array>();
			vm.Push(array.GetValue(indexes));
			vm.FreeIndexArray(indexes);
		}

		void OpSetIndexArraySingle (TeakVm vm)
		{
			// The value is on top, so the stack must hold array, index(es), value, pushed in that
			// order.
			var value = vm.PopSingle();
			var index = vm.PopSingle<int>();
			var array = vm.PopSingle<Array>();
			array.SetValue(value, index);
		}

		void OpSetIndexArrayMulti (TeakVm vm)
		{
			var value = vm.PopSingle();
			var indexes = vm.PopIndexCount(_dimensions);
			var array = vm.PopSingle<Array>();
			array.SetValue(value, indexes);
			vm.FreeIndexArray(indexes);
		}

		void OpPeekIndexArraySingle (TeakVm vm)
		{
			// Nothing is removed: the index is at the top and the array one slot below (offset 1),
			// and the element is pushed above both.
			var index = vm.PeekSingle<int>();
			var array = vm.PeekSingleAt<Array>(1);
			vm.Push(array.GetValue(index));
		}

		void OpPeekIndexArrayMulti (TeakVm vm)
		{
			var indexes = vm.PeekIndexCount(_dimensions);
			// With N indexes on top, the array sits at offset N; for example, a 2-D access has
			// indexes at offsets 0 and 1 and the array at 2.
			var array = vm.PeekSingleAt<Array>(_dimensions);
			vm.Push(array.GetValue(indexes));
			vm.FreeIndexArray(indexes);
		}

		public class Serializer : ModestTree.Util.Serializer<ArrayIndexerSyntax>
		{
			public override ArrayIndexerSyntax DeserializeConstructor (int version, ISerializationReader serializer)
			{
				return new ArrayIndexerSyntax(
					serializer.Read<int>("Dimensions"));
			}

			public override void SerializeConstructor (ArrayIndexerSyntax value, ISerializationWriter serializer)
			{
				// Only the rank is persisted, and loading goes back through the constructor, so
				// the rank assertion runs again on load.
				serializer.Write("Dimensions", value._dimensions);
			}
		}
	}
}
