/*
 * Binds a script field symbol to a host FieldInfo found by name on the declaring type, and returns
 * InvalidSyntax when that type cannot be mapped. The resulting syntax emits one op for each of
 * get, set and peek, choosing it by whether the field is static. Static ops take no target from
 * the stack; instance ops take the object from below any value. Only the field name is serialized.
 */
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ImportFieldCodegen : TeakCodegen
	{
		private readonly string _fieldName;

		public ImportFieldCodegen(string fieldName)
		{
			_fieldName = fieldName;
		}
		
		public override TeakSyntax GetSyntax (TeakRuntime runtime, SymbolInfo symbol)
		{
			var declaringType = symbol.GetDeclaringType().GetSystemType();

			if (declaringType == null)
			{
				return new InvalidSyntax(null, "failed to get system member for '{0}'".Fmt(symbol));
			}

			return new Syntax(ImportUtil.FindField(declaringType, _fieldName));
		}

		public class Syntax : TeakSyntax
		{
			private readonly FieldInfo _systemInfo;

			public Syntax(FieldInfo systemInfo)
			{
				// GetSyntax passes FindField's result straight in, so if FindField returns null, a
				// missing field surfaces here as an exception rather than as InvalidSyntax.
				if (systemInfo == null)
				{
					throw Assert.CreateException("system info for import field cannot be null");
				}

				_systemInfo = systemInfo;
			}

			public override void BuildGet(TeakBytecode sb)
			{
				if (_systemInfo.IsStatic)
				{
					sb.EmitOp(OpImportedFieldStaticGet);
				}
				else
				{
					sb.EmitOp(OpImportedFieldInstanceGet);
				}
			}

			public override void BuildSet(TeakBytecode sb)
			{
				if (_systemInfo.IsStatic)
				{
					sb.EmitOp(OpImportedFieldStaticSet);
				}
				else
				{
					sb.EmitOp(OpImportedFieldInstanceSet);
				}
			}

			public override void BuildPeek(TeakBytecode sb)
			{
				if(_systemInfo.IsStatic)
				{
					sb.EmitOp(OpImportedFieldStaticPeek);
				}
				else
				{
					sb.EmitOp(OpImportedFieldInstancePeek);
				}
			}

			void OpImportedFieldStaticGet(TeakVm vm)
			{
				var value = _systemInfo.GetValue(null);
				vm.Push(value);
			}

			void OpImportedFieldInstanceGet(TeakVm vm)
			{
				var target = vm.PopSingle();
				var value = _systemInfo.GetValue(target);
				vm.Push(value);
			}

			void OpImportedFieldStaticSet(TeakVm vm)
			{
				var value = vm.PopSingle();
				_systemInfo.SetValue(null, value);
			}

			void OpImportedFieldInstanceSet(TeakVm vm)
			{
				// The value is on top with the target below it, so the target is pushed first.
				var value = vm.PopSingle();
				var target = vm.PopSingle();
				_systemInfo.SetValue(target, value);
			}

			void OpImportedFieldStaticPeek(TeakVm vm)
			{
				// A static field has no stack operand to leave in place, so peek does the same as
				// get.
				var value = _systemInfo.GetValue(null);
				vm.Push(value);
			}

			void OpImportedFieldInstancePeek(TeakVm vm)
			{
				// The target stays on the stack and the field's value is pushed above it.
				var target = vm.PeekSingle();
				var value = _systemInfo.GetValue(target);
				vm.Push(value);
			}
		}

		public class Serializer : ModestTree.Util.Serializer<ImportFieldCodegen>
		{
			public override ImportFieldCodegen DeserializeConstructor(int version, ISerializationReader serializer)
			{
				return new ImportFieldCodegen(
					serializer.Read<string>("FieldName"));
			}

			public override void SerializeConstructor(ImportFieldCodegen value, ISerializationWriter serializer)
			{
				serializer.Write("FieldName", value._fieldName);
			}
		}
	}
}
