/*
 * Holds everything the engine records about one symbol: registration facts, resolved references to
 * related symbols, offsets into the template and field tables, syntax entrypoints, and compiler
 * hook delegates. The nested Serializer writes and reads the persisted fields by string key. Both
 * directions call Normalize, so zero-length reference arrays become shared empty instances.
 * CompilerTag and the Func<bool> hooks are not written or read by Serializer, so a deserialized
 * instance starts with them null.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine {
	public class SymbolData {

		// Data avaliable at registraiton:
		public string Assembly;
		/// <summary>
		/// Persisted under the key "AssemblyLabel", not "RuntimeLabel". ToString also returns it
		/// when it is non-null.
		/// </summary>
		public string RuntimeLabel;
		public string Name;
		public bool IsStatic;
		public bool IsExtension;
		public SymbolClasses SymbolClass;
		public TeakAttribute Attributes;
		public ISource Source;

			/// <summary>
			/// Shared zero-length array that Normalize assigns to an empty OpenTypes, so every
			/// symbol with no open types points at this one instance.
			/// </summary>
			static readonly SymbolData[] _emptySymbolDataSet = new SymbolData[0];

		public string SystemName;
		public SymbolReference DeclaringType;

		public SymbolData[] OpenTypes;
		/// <summary>
		/// SymbolEncoder.Decode uses this as the number of nested references to read after this
		/// symbol's own index. For example, 2 means the next two encoded subtrees fill its template
		/// table.
		/// </summary>
		public int TemplateTableOffset;
		public int TemplateTableLength;

		public int FieldsTableOffset;
		public int FieldsTableCount;

		public int ArrayRank;
		public bool IsConst;
		public bool IsVirtual;
		public bool IsAbstract;
		public bool IsOverride;

		/// <summary>
		/// Shared empty instance that Normalize substitutes for each zero-length SymbolReference
		/// array field.
		/// </summary>
		static readonly SymbolReference[] _emptySymbolReferenceSet = new SymbolReference[0];
		public SymbolReference BaseType;

		public SymbolReference[] InterfaceTypes;
		public SymbolReference[] NestedTypes;
		public SymbolReference[] NestedIndexers;
		public SymbolReference[] NestedProperties;
		public SymbolReference[] NestedMethods;
		public SystemTypeInfo SystemTypeInfo;

		/// <summary>
		/// Shared empty instance that Normalize substitutes for a zero-length ParameterNames.
		/// </summary>
		static readonly string[] _emptyParameterNamesSet = new string[0];
		public string[] ParameterNames;
		public SymbolReference[] ParameterTypes;
		public TeakAttribute[] ParameterAttributes;
		public SymbolReference ValueType;
		public SymbolReference ReturnType;

		public int VirtualIndex;

		public bool AllowGet; // property
		public bool AllowSet; // property

		 // compile/codegen:
		public TeakSyntax StaticInitializer;
		public TeakSyntax InstanceInitializer;
		public TeakSyntax ValueInitializer;
		public TeakSyntax CallEntrypoint;
		public TeakSyntax GetterEntrypoint;
		public TeakSyntax SetterEntrypoint;

		public TeakCodegen Codegen;

		// compiler management:
        public object CompilerTag;
		/// <summary>
		/// SymbolEncoder invokes this, when it is non-null, each time it decodes a reference to
		/// this symbol, before it reads TemplateTableLength. It ignores the bool result.
		/// </summary>
		public Func<bool> CompilerInitialize;
		public Func<bool> CompilerRegisterSymbol;
		public Func<bool> CompilerPopulateTypes;
		public Func<bool> CompilerPopulateMembers;
		public Func<bool> CompilerResolveSystemName;
		public Func<bool> CompilerResolveBase;
		public Func<bool> CompilerResolveSyntax;

		public Func<bool> CompilerBuildAttributes;
		public Func<bool> CompilerBuildSyntax;

        /// <summary>
        /// Replaces zero-length arrays with the shared static empties. A null field stays null,
        /// because `null?.Length == 0` is false. Only the listed fields are touched.
        /// </summary>
        void Normalize() {
            if (OpenTypes?.Length == 0) { OpenTypes = _emptySymbolDataSet; }
            if (InterfaceTypes?.Length == 0) { InterfaceTypes = _emptySymbolReferenceSet; }
            if (NestedTypes?.Length == 0) { NestedTypes = _emptySymbolReferenceSet; }
            if (NestedIndexers?.Length == 0) { NestedIndexers = _emptySymbolReferenceSet; }
            if (NestedProperties?.Length == 0) { NestedProperties = _emptySymbolReferenceSet; }
            if (NestedMethods?.Length == 0) { NestedMethods = _emptySymbolReferenceSet; }
            if (ParameterNames?.Length == 0) { ParameterNames = _emptyParameterNamesSet; }
            if (ParameterTypes?.Length == 0) { ParameterTypes = _emptySymbolReferenceSet; }
        }
		/// <summary>
		/// Falls back to object.ToString(), which is the type name, when no RuntimeLabel is set.
		/// </summary>
		public override string ToString() {
			return	RuntimeLabel ?? base.ToString();
		}

		/// <summary>
		/// Reads and writes the persisted fields by string key. The keys and their order in
		/// DeserializeContents and SerializeContents match each other, so a field added to one must
		/// be added to the other.
		/// </summary>
		public class Serializer : ModestTree.Util.Serializer<SymbolData> {
			public override SymbolData DeserializeConstructor(int version, ISerializationReader serializer)
				=> new SymbolData();
			/// <summary>
			/// The version argument gates fields that data at or below a given version lacks.
			/// Skipped fields keep the defaults of the fresh instance from DeserializeConstructor.
			/// </summary>
			public override void DeserializeContents(SymbolData value, int version, ISerializationReader reader) {
				reader.Read("Assembly", ref value.Assembly);
				reader.Read("AssemblyLabel", ref value.RuntimeLabel);
				reader.Read("Name", ref value.Name);
				reader.Read("IsStatic", ref value.IsStatic);
				reader.Read("IsExtension", ref value.IsExtension);
				reader.Read("SymbolClass", ref value.SymbolClass);
				reader.Read("Attributes", ref value.Attributes);
				reader.Read("Source", ref value.Source);
				reader.Read("SystemName", ref value.SystemName);
				reader.Read("DeclaringType", ref value.DeclaringType);
				reader.Read("OpenTypes", ref value.OpenTypes);
				reader.Read("TemplateTableOffset", ref value.TemplateTableOffset);
				reader.Read("TemplateTableLength", ref value.TemplateTableLength);
				reader.Read("FieldsTableOffset", ref value.FieldsTableOffset);
				reader.Read("FieldsTableCount", ref value.FieldsTableCount);
				reader.Read("ArrayRank", ref value.ArrayRank);
				// At version 227 or lower these three flags are not read and stay false.
				if(version > 227) {
					reader.Read("IsVirtual", ref value.IsVirtual);
					reader.Read("IsAbstract", ref value.IsAbstract);
					reader.Read("IsOverride", ref value.IsOverride);
				}
				reader.Read("IsConst", ref value.IsConst);
				reader.Read("BaseType", ref value.BaseType);
				reader.Read("InterfaceTypes", ref value.InterfaceTypes);
				reader.Read("NestedTypes", ref value.NestedTypes);
				reader.Read("NestedIndexers", ref value.NestedIndexers);
				reader.Read("NestedProperties", ref value.NestedProperties);
				reader.Read("NestedMethods", ref value.NestedMethods);
				// At version 221 or lower SystemTypeInfo is not read and stays null.
				if(version > 221)
					reader.Read("SystemTypeInfo", ref value.SystemTypeInfo);
				reader.Read("ParameterNames", ref value.ParameterNames);
				reader.Read("ParameterTypes", ref value.ParameterTypes);
				reader.Read("ParameterAttributes", ref value.ParameterAttributes);
				reader.Read("ValueType", ref value.ValueType);
				reader.Read("ReturnType", ref value.ReturnType);
				reader.Read("VirtualIndex", ref value.VirtualIndex);
				reader.Read("AllowGet", ref value.AllowGet);
				reader.Read("AllowSet", ref value.AllowSet);
				reader.Read("StaticInitializer", ref value.StaticInitializer);
				reader.Read("InstanceInitializer", ref value.InstanceInitializer);
				reader.Read("ValueInitializer", ref value.ValueInitializer);
				reader.Read("CallEntrypoint", ref value.CallEntrypoint);
				reader.Read("GetterEntrypoint", ref value.GetterEntrypoint);
				reader.Read("SetterEntrypoint", ref value.SetterEntrypoint);
				reader.Read("Codegen", ref value.Codegen);
                // Collapses any zero-length arrays just read into the shared empties.
                value.Normalize();
            }
			public override void SerializeContents(SymbolData value, ISerializationWriter writer) {
                // Normalizes before writing, so zero-length arrays are written from the shared
                // instances. This mutates the value being serialized.
                value.Normalize();
				writer.Write("Assembly", ref value.Assembly);
				writer.Write("AssemblyLabel", ref value.RuntimeLabel);
				writer.Write("Name", ref value.Name);
				writer.Write("IsStatic", ref value.IsStatic);
				writer.Write("IsExtension", ref value.IsExtension);
				writer.Write("SymbolClass", ref value.SymbolClass);
				writer.Write("Attributes", ref value.Attributes);
				writer.Write("Source", ref value.Source);
				writer.Write("SystemName", ref value.SystemName);
				writer.Write("DeclaringType", ref value.DeclaringType);
				writer.Write("OpenTypes", ref value.OpenTypes);
				writer.Write("TemplateTableOffset", ref value.TemplateTableOffset);
				writer.Write("TemplateTableLength", ref value.TemplateTableLength);
				writer.Write("FieldsTableOffset", ref value.FieldsTableOffset);
				writer.Write("FieldsTableCount", ref value.FieldsTableCount);
				writer.Write("ArrayRank", ref value.ArrayRank);
				// Written unconditionally, while the reader only reads these when the stored
				// version is above 227.
				writer.Write("IsVirtual", ref value.IsVirtual);
				writer.Write("IsAbstract", ref value.IsAbstract);
				writer.Write("IsOverride", ref value.IsOverride);
				writer.Write("IsConst", ref value.IsConst);
				writer.Write("BaseType", ref value.BaseType);
				writer.Write("InterfaceTypes", ref value.InterfaceTypes);
				writer.Write("NestedTypes", ref value.NestedTypes);
				writer.Write("NestedIndexers", ref value.NestedIndexers);
				writer.Write("NestedProperties", ref value.NestedProperties);
				writer.Write("NestedMethods", ref value.NestedMethods);
				// Written unconditionally, while the reader only reads it when the stored version
				// is above 221.
				writer.Write("SystemTypeInfo", ref value.SystemTypeInfo);
				writer.Write("ParameterNames", ref value.ParameterNames);
				writer.Write("ParameterTypes", ref value.ParameterTypes);
				writer.Write("ParameterAttributes", ref value.ParameterAttributes);
				writer.Write("ValueType", ref value.ValueType);
				writer.Write("ReturnType", ref value.ReturnType);
				writer.Write("VirtualIndex", ref value.VirtualIndex);
				writer.Write("AllowGet", ref value.AllowGet);
				writer.Write("AllowSet", ref value.AllowSet);
				writer.Write("StaticInitializer", ref value.StaticInitializer);
				writer.Write("InstanceInitializer", ref value.InstanceInitializer);
				writer.Write("ValueInitializer", ref value.ValueInitializer);
				writer.Write("CallEntrypoint", ref value.CallEntrypoint);
				writer.Write("GetterEntrypoint", ref value.GetterEntrypoint);
				writer.Write("SetterEntrypoint", ref value.SetterEntrypoint);
				writer.Write("Codegen", ref value.Codegen);
            }
		}
	}
}
