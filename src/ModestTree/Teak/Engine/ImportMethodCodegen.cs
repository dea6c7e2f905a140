/*
 * Maps a script method symbol onto a .NET method found by reflection and returns a syntax that
 * calls it. GetSyntax converts the symbol's declaring type, template arguments, parameter types
 * and return type to system types. It then looks the method up through ImportUtil and packs the
 * result into Syntax with the argument mapping, the argument count and a void flag. Syntax either
 * emits its call as an operation or, through Evaluate, runs it at once on the VM.
 */
using System.Linq;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ImportMethodCodegen : TeakCodegen
	{
		readonly string _methodName;
		readonly int[] _autoParameters;
		
		public ImportMethodCodegen(
			string methodName,
			int[] autoParameters)
		{
			_methodName = methodName;
			_autoParameters = autoParameters;
		}

		public override TeakSyntax GetSyntax(
			TeakRuntime runtime,
			SymbolInfo method)
		{
            var declaringType = method.GetDeclaringType().GetSystemType();


            var genericArgs = method.GetTemplateArguments()
                                    .Select(cur => cur.GetSystemType())
                                    .ToArray();

            var parameterTypes = method.GetParameterTypes()
                                    .Select(cur => cur.GetSystemType())
                                    .ToArray();

            var returnType = method.GetReturnType().GetSystemType();

            // If any of these types has no system counterpart, an InvalidSyntax carrying a message
            // is returned instead of searching. A failed search is not turned into InvalidSyntax,
            // because FindMethod throws.
            if (declaringType == null
                || genericArgs.Any(cur => cur == null)
                || parameterTypes.Any(cur => cur == null)
                || returnType == null)
            {
                return new InvalidSyntax(null,
                    "can not get system member for '{0}'".Fmt(method));
            }

            var systemInfo = ImportUtil.FindMethod(
                declaringType, _methodName, _autoParameters, genericArgs,
                parameterTypes, returnType);

            // paramCount is the number of script arguments on the stack. It can differ from the
            // number of .NET parameters when autoParameters adds VM-supplied values.
            return new Syntax(systemInfo, _autoParameters, parameterTypes.Length,
                              returnType == typeof(void));
		}

		public class Syntax : TeakSyntax
		{
            readonly MethodInfo _systemInfo;
            readonly int[] _autoParameters;
            readonly int _paramCount;
            readonly bool _isVoid;

			public Syntax(
                MethodInfo systemInfo,
                int[] autoParameters,
                int paramCount,
                bool isVoid)
			{
				_systemInfo = systemInfo;
                _autoParameters = autoParameters;
                _paramCount = paramCount;
                _isVoid = isVoid;
			}

			public override void BuildGet(TeakBytecode sb)
			{
                if (_systemInfo.IsStatic)
                {
                    sb.EmitOp(OpImportedMethodGetStatic);
                }
                else
                {
                    sb.EmitOp(OpImportedMethodGetInstance);
                }
			}

            /// <summary>
            /// Runs the call immediately instead of emitting it, for callers that evaluate a syntax
            /// directly, such as a delegate invocation.
            /// </summary>
            public override void Evaluate(TeakVm vm)
            {
                if (_systemInfo.IsStatic)
                {
                    OpImportedMethodGetStatic(vm);
                }
                else
                {
                    OpImportedMethodGetInstance(vm);
                }
            }

            /// <summary>
            /// The arguments are popped as one array. A void method's null result is not pushed, so
            /// the stack shrinks by paramCount. The array goes back to the VM through
            /// FreeObjectArray once Invoke has returned.
            /// </summary>
            void OpImportedMethodGetStatic(TeakVm vm)
			{
                var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
                var result = _systemInfo.Invoke(null, parameters);

                if (!_isVoid)
                {
                    vm.Push(result);
                }

                vm.FreeObjectArray(parameters);
			}

            void OpImportedMethodGetInstance(TeakVm vm)
			{
                // The arguments are taken off first, so the instance must have been pushed before
                // them. For example, a stack ending [obj, a, b] with paramCount 2 pops [a, b] and
                // then obj.
                var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
    
                var instance = vm.PopSingle();

                var result = _systemInfo.Invoke(instance, parameters);

                if (!_isVoid)
                {
                    vm.Push(result);
                }

                vm.FreeObjectArray(parameters);
			}
		}

		public class Serializer : Serializer<ImportMethodCodegen>
		{
			public override ImportMethodCodegen DeserializeConstructor(
                int version, ISerializationReader reader)
			{
				return new ImportMethodCodegen(
                    reader.Read<string>("MethodName"),
					reader.Read<int[]>("AutoParameters"));
			}

			public override void SerializeConstructor(
				ImportMethodCodegen value, ISerializationWriter writer)
			{
				writer.Write("MethodName", value._methodName);
				writer.Write("AutoParameters", value._autoParameters);
			}
		}
	}
}
