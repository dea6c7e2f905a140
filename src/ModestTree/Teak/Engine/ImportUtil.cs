/*
 * Reflection helpers that find .NET constructors, fields, properties and methods by name and exact
 * parameter types, and that move script arguments from the VM's evaluation stack into object
 * arrays for reflection calls. The Find methods run each candidate through a Filter overload. The
 * shared parameter Filter applies the autoParameters mapping, an array with one entry per .NET
 * parameter that names either a script argument index or a VM-supplied value. Every Find method
 * throws through Assert.CreateException or ThrowAssertMethodNotFound instead of returning null.
 * PeekParameters and PopParameters build argument arrays under the same mapping.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ModestTree.Teak.Engine
{
	public static class ImportUtil
	{
        /// <summary>
        /// Returns the first constructor, in GetConstructors order, whose parameters pass Filter.
        /// Only the type's public instance constructors are considered, and base types are not
        /// searched.
        /// </summary>
        public static ConstructorInfo FindConstructor(
            Type declaringType, int[] autoParameters,
            Type[] parameterTypes)
        {
            ConstructorInfo info = null;
            var infos = declaringType.GetConstructors();

            for (int i = 0; i < infos.Length && info == null; i++)
            {
                info = Filter(
                    infos[i], autoParameters, parameterTypes);
            }

            if (info == null)
            {
                throw Assert.CreateException("constructor not defined for type {0}".Fmt(declaringType));
            }

            return info;
        }

        /// <summary>
        /// Looks up public fields by exact name, and a miss throws rather than returning null.
        /// </summary>
        public static FieldInfo FindField(
            Type declaringType, string fieldName)
        {
            var info = declaringType.GetField(fieldName);

            if (info == null)
            {
                throw Assert.CreateException("field {0} not defined for type {1}".Fmt(fieldName, declaringType));
            }

            return info;
        }

        /// <summary>
        /// Searches the type's own public properties first. If none match, it searches the
        /// base-class chain and finally every interface the type implements. The interface pass
        /// matters for interface types, whose BaseType is null and whose GetProperties does not
        /// list members of the interfaces they extend.
        /// </summary>
        public static PropertyInfo FindProperty(
            Type declaringType, string propertyName,
            int[] autoParameters, Type[] parameterTypes)
        {
            PropertyInfo info = null;
            var infos = declaringType.GetProperties();

            for (int i = 0; i < infos.Length && info == null; i++)
            {
                info = Filter(
                    infos[i], propertyName, autoParameters, parameterTypes);
            }

            // Member may be defined on the base class or interfaces. Itterates
            // through the base class' and interfaces' members until it finds a match.
            if (info == null)
            {
                // Arrays skip the base-class search and go straight to their interfaces.
                if (declaringType.BaseType != null && !declaringType.IsArray)
                {
                    // The recursive call throws on failure instead of returning null, so a miss in
                    // the base chain is caught and the search goes on to the interfaces.
                    try
                    {
                        info = FindProperty(declaringType.BaseType, propertyName,
                            autoParameters, parameterTypes);
                    }
                    catch (Exception)
                    {
                        info = null;
                    }

                    if (info != null)
                        return info;
                }

                // GetInterfaces returns all implemented interfaces, including inherited ones, and
                // the first interface with a matching property wins.
                foreach (var type in declaringType.GetInterfaces())
                {
                    infos = type.GetProperties();
                    for (int i = 0; i < infos.Length && info == null; i++)
                    {
                        info = Filter(infos[i], propertyName,
                            autoParameters, parameterTypes);
                    }
                    if (info != null)
                        break;
                }
            }

            if (info == null)
            {
                throw Assert.CreateException("property {0} not defined for type {1}".Fmt(propertyName, declaringType));
            }

            return info;
        }

        /// <summary>
        /// Uses the same search order as FindProperty and matches by name, parameter types and, for
        /// generic method definitions, generic arguments. The return type is ignored here, so when
        /// candidates differ only in return type, as conversion operators can, the first one in
        /// GetMethods order wins.
        /// </summary>
        public static MethodInfo FindMethod(
            Type declaringType, string methodName,
            int[] autoParameters, Type[] genericArgs,
            Type[] parameterTypes)
        {
            MethodInfo info = null;
            var infos = declaringType.GetMethods();

            for (int i = 0; i < infos.Length && info == null; i++)
            {
                info = Filter(
                    infos[i], methodName, autoParameters,
                    parameterTypes, genericArgs);
            }

            // Member may be defined on the base class or interfaces. Itterates
            // through the base class' and interfaces' members until it finds a match.
            if (info == null)
            {
                if (declaringType.BaseType != null && !declaringType.IsArray)
                {
                    // A throw from the base chain only means there was no match there, and the
                    // interfaces are still searched.
                    try
                    {
                        info = FindMethod(declaringType.BaseType, methodName, autoParameters,
                            genericArgs, parameterTypes);
                    }
                    catch (Exception)
                    {
                        info = null;
                    }

                    if (info != null)
                        return info;
                }

                foreach (var type in declaringType.GetInterfaces())
                {
                    infos = type.GetMethods();
                    for (int i = 0; i < infos.Length && info == null; i++)
                    {
                        info = Filter(infos[i], methodName, autoParameters,
                            parameterTypes, genericArgs);
                    }

                    if (info != null)
                        break;
                }
            }

            if (info == null)
            {
                ThrowAssertMethodNotFound(declaringType, methodName, genericArgs, parameterTypes);
            }

            return info;
        }

        /// <summary>
        /// Adds a return type check to the search. A name-and-parameter match whose ReturnType
        /// differs is discarded and the scan continues, so op_Implicit overloads that differ only
        /// in result type can be told apart. A null returnType turns the check off.
        /// </summary>
        public static MethodInfo FindMethod(
            Type declaringType, string methodName,
            int[] autoParameters, Type[] genericArgs,
            Type[] parameterTypes, Type returnType)
        {
            MethodInfo info = null;
            var infos = declaringType.GetMethods();

            for (int i = 0; i < infos.Length && info == null; i++)
            {
                info = Filter(
                    infos[i], methodName, autoParameters,
                    parameterTypes, genericArgs);

                if (info != null && returnType != null && info.ReturnType != returnType)
                {
                    info = null;
                }
            }

            // Member may be defined on the base class or interfaces. Itterates
            // through the base class' and interfaces' members until it finds a match.
            if (info == null)
            {
                if (declaringType.BaseType != null && !declaringType.IsArray)
                {
                    try
                    {
                        info = FindMethod(declaringType.BaseType, methodName, autoParameters,
                            genericArgs, parameterTypes);
                    }
                    catch (Exception)
                    {
                        info = null;
                    }

                    if (info != null)
                        return info;
                }

                foreach (var type in declaringType.GetInterfaces())
                {
                    infos = type.GetMethods();
                    for (int i = 0; i < infos.Length && info == null; i++)
                    {
                        info = Filter(infos[i], methodName, autoParameters,
                            parameterTypes, genericArgs);

                        if (info != null && returnType != null && info.ReturnType != returnType)
                        {
                            info = null;
                        }
                    }

                    if (info != null)
                        break;
                }
            }

            if (info == null)
            {
                ThrowAssertMethodNotFound(declaringType, methodName, genericArgs, parameterTypes, returnType);
            }

            return info;
        }

        /// <summary>
        /// Always throws. It builds the message from full type names, for example Method
        /// 'Foo'.'System.Int32 Bar&lt;&gt;(System.String)' not found, and prints a null returnType
        /// as void.
        /// </summary>
        public static void ThrowAssertMethodNotFound(
            Type declaringType, string methodName,
            Type []genericArgs, Type []parameterTypes,
            Type returnType = null)
        {
            var paramStr = parameterTypes.Select(
                parameterType => parameterType.FullName).Join(", ");

            var generStr = genericArgs.Select(
                genericType => genericType.FullName).Join(", ");

            var fmt = "Method '{0}'.'{1} {2}<{3}>({4})' not found";
            throw Assert.CreateException(fmt.Fmt(
                declaringType, returnType?.FullName ?? "void", methodName,
                generStr, paramStr));
        }

        /// <summary>
        /// Without a mapping, the top paramCount values are popped as they are. With a mapping,
        /// PeekParameters builds the array first, because mapped entries can reorder, skip or
        /// repeat stack arguments and add VM values; only then are the paramCount stack slots
        /// discarded.
        /// </summary>
        public static object[] PopParameters(
            TeakVm vm, int[] autoParameters, int paramCount)
        {
            if (autoParameters == null)
            {
                return vm.PopCount(paramCount);
            }

            var peeked = PeekParameters(vm, autoParameters, paramCount);
            vm.DiscardCount(paramCount);
            return peeked;
        }

        /// <summary>
        /// Fills one array slot per autoParameters entry, so the array's length follows the
        /// mapping, not paramCount. The array comes from AllocObjectArray, and ImportMethodCodegen
        /// returns it with FreeObjectArray after the call. Nothing is removed from the stack.
        /// </summary>
        public static object[] PeekParameters(
            TeakVm vm, int[] autoParameters, int paramCount)
        {
            if (autoParameters == null)
            {
                return vm.PeekCount(paramCount);
            }

            var parameters = vm.AllocObjectArray(autoParameters.Length);

            for (int i = 0; i < autoParameters.Length; i++)
            {
                int index = autoParameters[i];

                // Non-negative entries index the script arguments, which fill the top paramCount
                // slots with argument 0 deepest. For example, with a stack count of 10 and
                // paramCount 3, start is 7, so index 0 reads slot 7 and index 2 reads slot 9, the
                // top.
                if (index >= 0)
                {
                    // original order is left-to-right
                    int start = vm.EvalStack.Count - paramCount;
                    int argIndex = start + index;

                    parameters[i] = vm.EvalStack[argIndex];
                }
                else if (index == -1)
                {
                    parameters[i] = vm;
                }
                else if (index == -2)
                {
                    parameters[i] = vm.Fork.GetCancellationToken();
                }
                else if (index == -3)
                {
                    parameters[i] = vm.Fork;
                }
                else
                {
                    // Any other code selects a template by -index - 1000, so -1000 selects
                    // template 0 and -1002 selects template 2.
                    var frameIndex = -index - 1000;
                    parameters[i] = vm.Templates[frameIndex];
                }
            }

            return parameters;
        }

        /// <summary>
        /// Shared parameter check. With a mapping, there must be exactly one entry per .NET
        /// parameter, and each non-negative entry must point inside parameterTypes at a type
        /// exactly equal to that parameter's type. Negative entries are not type-checked because
        /// the VM supplies those values. For example, parameters (string s, TeakVm vm) with mapping
        /// [0, -1] and parameterTypes [string] pass.
        /// </summary>
        static bool Filter(ParameterInfo[] parameters,
            int[] autoParameters, Type[] parameterTypes)
        {
            if (autoParameters != null)
            {
                if (autoParameters.Length != parameters.Length)
                {
                    return false;
                }

                for (int k = 0; k < autoParameters.Length; k++)
                {
                    var parameterIndex = autoParameters[k];

                    if (parameterIndex >= 0 && (parameterIndex >= parameterTypes.Length ||
                        parameterTypes[parameterIndex] != parameters[k].ParameterType))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Without a mapping, the two lists must match position by position with exact type
                // equality, so an argument of a derived type does not match a parameter of its
                // base type.
                if (parameters.Length != parameterTypes.Length)
                {
                    return false;
                }

                for (int k = 0; k < parameterTypes.Length; k++)
                {
                    // Use ==
                    // Seems to be the recommended way of comparing types (between '==' and 'Equals')
                    if (parameters[k].ParameterType != parameterTypes[k])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        static ConstructorInfo Filter(
            ConstructorInfo info, int[] autoParameters, Type[] parameterTypes)
        {
            var parameters = info.GetParameters();

            if (!Filter(parameters, autoParameters, parameterTypes))
            {
                return null;
            }

            return info;
        }

        /// <summary>
        /// Matches by exact, case-sensitive name, then checks the property's index parameters. An
        /// ordinary property has none, so without a mapping it only matches an empty parameterTypes
        /// list.
        /// </summary>
        static PropertyInfo Filter(
            PropertyInfo info, string name,
            int[] autoParameters, Type[] parameterTypes)
        {
            if (info.Name != name)
            {
                return null;
            }

            var parameters = info.GetIndexParameters();

            if (!Filter(parameters, autoParameters, parameterTypes))
            {
                return null;
            }

            return info;
        }

        static MethodInfo Filter(
            MethodInfo info, string name,
            int[] autoParameters, Type[] parameterTypes, Type[] genericArgs)
        {
            if (info.Name != name)
            {
                return null;
            }

            // Generic method definitions are closed over genericArgs before their parameters are
            // compared, so a T parameter is checked as the concrete type. They are skipped when
            // genericArgs is null or has the wrong count, and non-generic methods ignore
            // genericArgs.
            if (info.IsGenericMethodDefinition)
            {
                if (genericArgs == null)
                {
                    return null;
                }

                if (info.GetGenericArguments().Length != genericArgs.Length)
                {
                    return null;
                }

                // MakeGenericMethod throws when an argument breaks a constraint, and that is
                // treated as no match so the scan moves on.
                try
                {
                    info = info.MakeGenericMethod(genericArgs);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            var parameters = info.GetParameters();

            if (!Filter(parameters, autoParameters, parameterTypes))
            {
                return null;
            }

            return info;
        }
	}
}
