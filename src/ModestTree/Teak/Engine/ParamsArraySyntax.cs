/*
 * Gathers several syntaxes into one array value, as for params arguments. BuildGet emits each
 * item's code in order, which leaves their values on the stack. It then emits an op that pops them
 * into a new array of the resolved element type and pushes that array.
 */
using System.Linq;
using System;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ParamsArraySyntax : TeakSyntax
	{
		readonly SymbolReference _elementType;
		readonly TeakSyntax[] _items;

		public ParamsArraySyntax(
			SymbolReference elementType,
			TeakSyntax[] items)
		{
			// Nulls are rejected here because BuildGet calls every item.
			Assert.That(items.All(cur => cur != null));

			_items = items;
			_elementType = elementType;
		}

		public override void BuildGet(
			TeakBytecode sb)
		{
			for (int i = 0; i != _items.Length; ++i)
			{
				_items[i].BuildEnter(sb);
				_items[i].BuildGet(sb);
				_items[i].BuildExit(sb);
			}

			// The element type is resolved once at build time, not on each run.
			var elementType = sb.Resolve(_elementType);
			var systemType = elementType.GetSystemType();

			sb.EmitOp(vm =>
			{
				var result = Array.CreateInstance(
					systemType, _items.Length);

				// Values are popped from the last index down because the last item is on top. For
				// items a, b, c, c goes to 2, b to 1 and a to 0. No items gives an empty array.
				for (int i = _items.Length - 1; i >= 0; --i)
				{
					result.SetValue(vm.PopSingle(), i);
				}

				vm.Push(result);
			});
		}

		public class Serializer : Serializer<ParamsArraySyntax>
		{
			public override ParamsArraySyntax DeserializeConstructor(
				int version,
				ISerializationReader serializer)
			{
				return new ParamsArraySyntax(
					serializer.Read<SymbolReference>(
						"ElementType"),
					serializer.Read<TeakSyntax[]>(
						"Items"));
			}

			public override void SerializeConstructor(
				ParamsArraySyntax value,
				ISerializationWriter serializer)
			{
				serializer.Write(
					"ElementType", value._elementType);
				serializer.Write(
					"Items", value._items);
			}
		}
	}
}
