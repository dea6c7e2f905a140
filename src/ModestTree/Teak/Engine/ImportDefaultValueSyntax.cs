/*
 * Pushes the default value of a host type named by a symbol reference. The reference is resolved
 * against the executing frame's bytecode each time the op runs, not when the syntax is built. Only
 * the type reference is serialized.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Teak.Engine
{
	/// <summary>
	/// Pushes the default value of a script-referenced host type; for reference types this is
	/// null.
	/// </summary>
	public class ImportDefaultValueSyntax : TeakSyntax
	{
		private readonly Mellevo.SymbolReference _typeReference;

		public ImportDefaultValueSyntax(Mellevo.SymbolReference typeReference)
		{
			_typeReference = typeReference;
		}
		
		public override void BuildGet (TeakBytecode sb)
		{
			sb.EmitOp(OpGet);
		}
		
		void OpGet (TeakVm vm)
		{
			var typeInfo = vm.TopFrame.Bytecode.Resolve(_typeReference);
			var type = typeInfo.GetSystemType();
			// Activator.CreateInstance on a value type returns its zero default, for example 0 for
			// int or a zeroed struct; reference types never reach it.
			vm.Push(type.IsValueType ? Activator.CreateInstance(type) : null);
		}

		public class Serializer : ModestTree.Util.Serializer<ImportDefaultValueSyntax>
		{
			public override ImportDefaultValueSyntax DeserializeConstructor(int version, ISerializationReader serializer)
			{
				return new ImportDefaultValueSyntax(
					serializer.Read<Mellevo.SymbolReference>("TypeReference"));
			}

			public override void SerializeConstructor(ImportDefaultValueSyntax value, ISerializationWriter serializer)
			{
				serializer.Write("TypeReference", value._typeReference);
			}
		}
	}
}
