/*
 * Maps a script symbol onto a non-indexed .NET property of its declaring type and returns a syntax
 * whose get, set and peek operations call the property's accessors by reflection. The lookup goes
 * through ImportUtil.FindProperty, which also searches base types and interfaces and throws when
 * no property matches.
 */
using System;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ImportPropertyCodegen : TeakCodegen
	{
		readonly string _propertyName;
		
		public ImportPropertyCodegen(string propertyName)
		{
			_propertyName = propertyName;
		}

		public override TeakSyntax GetSyntax(
			TeakRuntime runtime,
			SymbolInfo symbol)
		{
            var declaringType = symbol.GetDeclaringType().GetSystemType();

            if (declaringType == null)
            {
                return new InvalidSyntax(null,
                    "can not get system member for '{0}'".Fmt(symbol));
            }

            // A null mapping with an empty type list matches only a property that has no index
            // parameters.
            var info = ImportUtil.FindProperty(
                declaringType, _propertyName, null, new Type[0]);
			return new Syntax(info.GetMethod, info.SetMethod);
		}

		public class Syntax : TeakSyntax
		{
			readonly MethodInfo _getterInfo;
			readonly MethodInfo _setterInfo;
			readonly bool _isStatic;

			public Syntax(
                MethodInfo getterInfo,
				MethodInfo setterInfo)
			{
				_getterInfo = getterInfo;
				_setterInfo = setterInfo;
				// Either accessor may be null for a read-only or write-only property, but not
				// both, because static-ness is taken from whichever accessor exists.
				_isStatic = (getterInfo ?? setterInfo).IsStatic;
			}

			public override void BuildGet(TeakBytecode sb)
			{
				if (_isStatic)
				{
					sb.EmitOp(OpGetStatic);
				}
				else
				{
					sb.EmitOp(OpGetInstance);
				}
			}

			public override void BuildSet(TeakBytecode sb)
			{
				if (_isStatic)
				{
					sb.EmitOp(OpSetStatic);
				}
				else
				{
					sb.EmitOp(OpSetInstance);
				}
			}

			public override void BuildPeek(TeakBytecode sb)
			{
				if (_isStatic)
				{
                    sb.EmitOp(OpPeekStatic);
				}
				else
				{
                    sb.EmitOp(OpPeekInstance);
				}
			}

            void OpGetStatic(TeakVm vm)
			{
                var result = _getterInfo.Invoke(null, null);
                vm.Push(result);
			}
            
            void OpGetInstance(TeakVm vm)
            {
                object instance = vm.PopSingle();
                var result = _getterInfo.Invoke(instance, null);
                vm.Push(result);
			}

            void OpSetStatic(TeakVm vm)
			{
                var parameters = vm.PopCount(1);
                _setterInfo.Invoke(null, parameters);
                vm.FreeObjectArray(parameters);
			}

            /// <summary>
            /// The value sits above the instance, so it is popped first. A stack ending [obj, v]
            /// passes v to the setter and then consumes obj, and nothing is pushed back.
            /// </summary>
            void OpSetInstance(TeakVm vm)
			{
                var parameters = vm.PopCount(1);
                object instance = vm.PopSingle();
                _setterInfo.Invoke(instance, parameters);
                vm.FreeObjectArray(parameters);
			}

            /// <summary>
            /// With no instance to keep, a static peek behaves exactly like a get.
            /// </summary>
            void OpPeekStatic(TeakVm vm)
			{
            	var result = _getterInfo.Invoke(null, null);
                vm.Push(result);
			}
            
            /// <summary>
            /// The instance is read without being removed, so [obj] becomes [obj, value] and obj
            /// stays available for a later operation.
            /// </summary>
            void OpPeekInstance(TeakVm vm)
			{
                object instance = vm.PeekSingle();
                var result = _getterInfo.Invoke(instance, null);
                vm.Push(result);
			}
		}

		public class Serializer : Serializer<ImportPropertyCodegen>
		{
			public override ImportPropertyCodegen DeserializeConstructor(
                int version, ISerializationReader reader)
			{
				return new ImportPropertyCodegen(
					reader.Read<string>("PropertyName"));
			}

			public override void SerializeConstructor(
				ImportPropertyCodegen value, ISerializationWriter writer)
			{
				writer.Write("PropertyName", value._propertyName);
			}
		}
	}
}
