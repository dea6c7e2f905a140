/*
 * Turns a call to a symbol into the creation of a TeakEnumerableThread closed over a decoded
 * enumerated type, instead of running the method at once. GetSyntax decodes the stored type
 * reference and returns a Syntax. Syntax.BuildGet emits an op that pops the arguments, builds the
 * thread with program, fork, method and those values, and pushes it. The serializer saves only the
 * type reference.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class EnumeratorInvokeCodegen : TeakCodegen
	{
		readonly SymbolReference _enumeratedType;

		public EnumeratorInvokeCodegen(
			SymbolReference enumeratedType)
		{
			_enumeratedType = enumeratedType;
		}

		public override TeakSyntax GetSyntax(
			TeakRuntime runtime,
			SymbolInfo symbol)
		{
			// Decoding goes through the symbol's own template table, so template parameters
			// resolve to this symbol's arguments.
			var enumeratedType = SymbolEncoder.Decode(
				runtime, _enumeratedType, symbol.InheritableTemplateTable);

			var enumeratedSystemType = enumeratedType.GetSystemType();

			// The InvalidSyntax returned here has no inner syntax, so nothing is built for it and
			// the error is thrown only when its op runs.
			if (enumeratedSystemType == null)
			{
				return new InvalidSyntax(
					null, string.Format("can not get system member for '{0}'", symbol));
			}

			var teakEnumerableType = typeof(TeakEnumerableThread<>)
				.MakeGenericType(enumeratedSystemType);

			return new Syntax(symbol, teakEnumerableType);
		}

		public class Syntax : TeakSyntax
		{
			SymbolInfo _method;
			Type _instanceType;

			public Syntax(
				SymbolInfo method,
				Type enumeratorType)
			{
				_method = method;
				_instanceType = enumeratorType;
			}

			public override void BuildGet(
				TeakBytecode sb)
			{
				if (_method.IsStatic)
				{
					sb.EmitOp(OpInvokeStatic);
				}
				else
				{
					sb.EmitOp(OpInvokeInstance);
				}
			}

			public void OpInvokeStatic(TeakVm vm)
			{
				object[] parameters = new object[]
				{
					vm.Program,
					vm.Fork,
					_method,
					vm.PopCount(_method.ParameterCount),
				};

				vm.Push(Activator.CreateInstance(_instanceType, parameters));
			}

			public void OpInvokeInstance(TeakVm vm)
			{
				object[] parameters = new object[]
				{
					vm.Program,
					vm.Fork,
					_method,
					vm.PopCount(_method.ParameterCount + 1),
				};

				vm.Push(Activator.CreateInstance(_instanceType, parameters));
			}
		}

		public class Serializer : Serializer<EnumeratorInvokeCodegen>
		{
			public override EnumeratorInvokeCodegen DeserializeConstructor(
				int version,
				ISerializationReader serializer)
			{
				return new EnumeratorInvokeCodegen(
					serializer.Read<SymbolReference>(
						"SystemType"));
			}

			public override void SerializeConstructor(
				EnumeratorInvokeCodegen value,
				ISerializationWriter serializer)
			{
				serializer.Write("SystemType", value._enumeratedType);
			}
		}
	}
}
