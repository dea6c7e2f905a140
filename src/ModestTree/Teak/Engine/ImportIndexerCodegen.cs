/*
 * Binds a script indexer symbol to a host property found by reflection, resolved once when the
 * syntax is built. GetSyntax maps the declaring and index types to host types, looks up the
 * property, and hands its getter, setter and index count to Syntax. Syntax picks one of six ops at
 * bytecode-build time, from get, set or peek and from whether the accessors are static. Each op
 * gathers the indices with the auto parameters into a pooled array, invokes the accessor, then
 * frees the array. Serializer stores only the property name and auto parameters, so the binding is
 * redone after loading.
 */
using System.Linq;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	/// <summary>
	/// Binds a script indexer to a host property's getter and setter, with auto parameters supplied
	/// ahead of the script indices.
	/// </summary>
	public class ImportIndexerCodegen : TeakCodegen
	{
		private readonly string _propertyName;
		/// <summary>
		/// Passed unchanged to both FindProperty and the pop and peek helpers, so the lookup and
		/// the call agree on which arguments are supplied automatically.
		/// </summary>
		private readonly int[] _autoParameters;

		public ImportIndexerCodegen(string propertyName, int[] autoParameters)
		{
			_propertyName = propertyName;
			_autoParameters = autoParameters;
		}
		
		public override TeakSyntax GetSyntax (TeakRuntime runtime, SymbolInfo indexer)
		{
			var declaringType = indexer.GetDeclaringType().GetSystemType();
			// These are the indexer's parameter types, used to pick the matching overload.
			var templateArgumentTypes = indexer.GetParameterTypes()
				.Select(cur => cur.GetSystemType()).ToArray();

			// A null anywhere means some script type has no host type, and the indexer then yields
			// an InvalidSyntax rather than an exception.
			if (declaringType == null || templateArgumentTypes.Any(cur => cur == null))
			{
				return new InvalidSyntax(null, "can not get system member for '{0}'".Fmt(indexer));
			}

			var platformIndexer = ImportUtil.FindProperty(declaringType, _propertyName, _autoParameters, templateArgumentTypes);
			return new Syntax(templateArgumentTypes.Length, _autoParameters, platformIndexer.GetMethod, platformIndexer.SetMethod);
		}

		public class Syntax : TeakSyntax
		{
			private readonly MethodInfo _getterInfo;
			private readonly MethodInfo _setterInfo;
			private readonly int[] _autoParameters;
			/// <summary>
			/// Counts script indices only; the set ops add one for the assigned value.
			/// </summary>
			private readonly int _paramCount;
			private readonly bool _isStatic;

			public Syntax(int paramCount, int[] autoParameters, MethodInfo getterInfo, MethodInfo setterInfo)
			{
				_getterInfo = getterInfo;
				_setterInfo = setterInfo;
				_autoParameters = autoParameters;
				_paramCount = paramCount;
				// A read-only or write-only indexer has one accessor null; staticness is taken
				// from whichever exists.
				_isStatic = (getterInfo ?? setterInfo).IsStatic;
			}

			/// <summary>
			/// The static choice is made here, so the ops themselves never test _isStatic.
			/// </summary>
			public override void BuildGet(TeakBytecode sb)
			{
				if(_isStatic)
				{
					sb.EmitOp(OpImportedIndexerGetStatic);
				}
				else
				{
					sb.EmitOp(OpImportedIndexerGetInstance);
				}
			}

			public override void BuildSet(TeakBytecode sb)
			{
				if(_isStatic)
				{
					sb.EmitOp(OpImportedIndexerSetStatic);
				}
				else
				{
					sb.EmitOp(OpImportedIndexerSetInstance);
				}
			}

			public override void BuildPeek(TeakBytecode sb)
			{
				if(_isStatic)
				{
					sb.EmitOp(OpImportedIndexerPeekStatic);
				}
				else
				{
					sb.EmitOp(OpImportedIndexerPeekInstance);
				}
			}

			void OpImportedIndexerGetStatic(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
				// Static accessors are invoked with a null target.
				var value = _getterInfo.Invoke(null, parameters);
				vm.Push(value);
				// Freed only after Invoke returns and the result is pushed, since the accessor
				// reads the array during the call.
				vm.FreeObjectArray(parameters);
			}

			void OpImportedIndexerGetInstance(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
				// Indices are popped before the target, so the target must be pushed first,
				// beneath them.
				var target = vm.PopSingle();
				var value = _getterInfo.Invoke(target, parameters);
				vm.Push(value);
				vm.FreeObjectArray(parameters);
			}

			void OpImportedIndexerSetStatic(TeakVm vm)
			{
				// The setter takes the indices plus the assigned value as its last argument, hence
				// one extra.
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount + 1);
				_setterInfo.Invoke(null, parameters);
				vm.FreeObjectArray(parameters);
			}

			void OpImportedIndexerSetInstance(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount + 1);
				var target = vm.PopSingle();
				_setterInfo.Invoke(target, parameters);
				vm.FreeObjectArray(parameters);
			}

			void OpImportedIndexerPeekStatic(TeakVm vm)
			{
				// Unlike the get ops, the peek ops read through PeekParameters and PeekSingleAt
				// instead of popping, then push the result as get does.
				var parameters = ImportUtil.PeekParameters(vm, _autoParameters, _paramCount);
				var value = _getterInfo.Invoke(null, parameters);
				vm.Push(value);
				vm.FreeObjectArray(parameters);
			}

			void OpImportedIndexerPeekInstance(TeakVm vm)
			{
				var parameters = ImportUtil.PeekParameters(vm, _autoParameters, _paramCount);
				// The target sits beneath the indices (auto parameters are not on the stack),
				// e.g. 2 indices put it at depth 2.
				var target = vm.PeekSingleAt(_paramCount);
				var value = _getterInfo.Invoke(target, parameters);
				vm.Push(value);
				vm.FreeObjectArray(parameters);
			}
		}

		public class Serializer : ModestTree.Util.Serializer<ImportIndexerCodegen>
		{
			/// <summary>
			/// The keys must match those written in SerializeConstructor; the version argument is
			/// not consulted.
			/// </summary>
			public override ImportIndexerCodegen DeserializeConstructor(int version, ISerializationReader reader)
			{
				return new ImportIndexerCodegen(
					reader.Read<string>("PropertyName"),
					reader.Read<int[]>("AutoParameters"));
			}

			public override void SerializeConstructor(ImportIndexerCodegen value, ISerializationWriter writer)
			{
				writer.Write("PropertyName", value._propertyName);
				writer.Write("AutoParameters", value._autoParameters);
			}
		}
	}
}
