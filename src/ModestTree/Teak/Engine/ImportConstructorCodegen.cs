/*
 * Turns a script constructor symbol into a host ConstructorInfo and a syntax that calls it.
 * GetSyntax maps the declaring type and every parameter type to system types, and returns an
 * InvalidSyntax with a message if any of them fails to map. Otherwise it locates the constructor
 * through ImportUtil using the auto-parameter list. At run time the emitted op pops the arguments,
 * invokes the constructor, pushes the new object and releases the argument array. Only the
 * auto-parameter list is serialized.
 */
using System.Linq;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ImportConstructorCodegen : TeakCodegen
	{
		/// <summary>
		/// The same array is handed to FindConstructor when the syntax is built and to
		/// PopParameters each time the op runs.
		/// </summary>
		private readonly int[] _autoParameters;

		public ImportConstructorCodegen(int[] autoParameters)
		{
			_autoParameters = autoParameters;
		}
		
		public override TeakSyntax GetSyntax (TeakRuntime runtime, SymbolInfo symbol)
		{
			var declaringType = symbol.GetDeclaringType().GetSystemType();
			var paramTypes = symbol.GetParameterTypes()
				.Select(cur => cur.GetSystemType()).ToArray();

			if (declaringType == null || paramTypes.Any(cur => cur == null))
			{
				return new InvalidSyntax(null, "failed to get system member for '{0}'".Fmt(symbol));
			}

			// The number of resolved parameter types becomes the argument count that PopParameters
			// takes off the stack.
			return new Syntax(
				ImportUtil.FindConstructor(declaringType, _autoParameters, paramTypes),
				_autoParameters, paramTypes.Length);
		}

		public class Syntax : TeakSyntax
		{
			private readonly ConstructorInfo _systemInfo;
			private readonly int[] _autoParameters;
			private readonly int _paramCount;

			public Syntax(ConstructorInfo systemInfo, int[] autoParameters, int paramCount)
			{
				_systemInfo = systemInfo;
				_autoParameters = autoParameters;
				_paramCount = paramCount;
			}

			public override void BuildGet (TeakBytecode sb)
			{
				sb.EmitOp(OpImportedConstructor);
			}

			void OpImportedConstructor(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
				// The argument array goes back to the VM only after Invoke has returned and the
				// result is pushed.
				var value = _systemInfo.Invoke(parameters);
				vm.Push(value);
				vm.FreeObjectArray(parameters);
			}
		}

		public class Serializer : ModestTree.Util.Serializer<ImportConstructorCodegen>
		{
			public override ImportConstructorCodegen DeserializeConstructor(int version, ISerializationReader reader)
			{
				return new ImportConstructorCodegen(reader.Read<int[]>("AutoParameters"));
			}

			public override void SerializeConstructor(ImportConstructorCodegen value, ISerializationWriter writer)
			{
				writer.Write("AutoParameters", value._autoParameters);
			}
		}
	}
}
