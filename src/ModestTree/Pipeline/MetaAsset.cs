/*
 * Holds the metadata kept for one asset: its key, binding, reference key, configurations, content
 * references, and last import toolchain and hash. The nested Serializer writes every property and
 * reads only those the stored version holds, filling defaults for the rest.
 */
using ModestTree.Util;
using System;
using System.Linq;

namespace ModestTree.Pipeline
{
	public class MetaAsset
	{
		public Guid Key {
			get;
			set;
		}

		public BindingKey Binding {
			get;
			set;
		}

		public Guid? ReferenceKey {
			get;
			set;
		}

		public PipelineConfiguration[] Configs {
			get;
			set;
		}

		public DependencyInfo[] ContentReferences {
			get;
			set;
		}

		public ToolchainInfo LastImportToolchain {
			get;
			set;
		}

		public string LastImportHash {
			get;
			set;
		}

		/// <summary>
		/// Returns true for the same reference or two nulls, and false if only one is null.
		/// Otherwise it compares Key, Binding, ReferenceKey, Configs through the configuration
		/// comparer, LastImportHash, and LastImportToolchain through ToolchainInfo.Compare, but not
		/// ContentReferences.
		/// </summary>
		public static bool Equals(MetaAsset lhs, MetaAsset rhs)
		{
			if (ReferenceEquals(lhs, rhs))
			{
				return true;
			}

			if (lhs == null || rhs == null)
			{
				return false;
			}

			var result = lhs.Key == rhs.Key
									 && lhs.Binding == rhs.Binding
									 && lhs.ReferenceKey == rhs.ReferenceKey
									 && PipelineConfiguration.Comparer.Instance.Equals(lhs.Configs, rhs.Configs)
									 && lhs.LastImportHash == rhs.LastImportHash
									 && ToolchainInfo.Compare(lhs.LastImportToolchain, rhs.LastImportToolchain);

			return result;
		}

		public class Serializer : SerializerSimple<MetaAsset>
		{
			public override void SerializeContents(MetaAsset value, ISerializationWriter writer)
			{
				writer.Write("Key", value.Key);
				writer.Write("ReferenceKey", value.ReferenceKey);
				writer.Write("Binding", value.Binding);
				// Null arrays are written as empty sets.
				writer.WriteSet("Config", value.Configs ?? PipelineConfiguration.EmptyArray);
				writer.WriteSet("ContentReference", value.ContentReferences ?? new DependencyInfo[0]);
				writer.Write("LastImportToolchain", value.LastImportToolchain);
				writer.Write("LastImportHash", value.LastImportHash);
			}

			public override void DeserializeContents(MetaAsset value, int version, ISerializationReader reader)
			{
				value.Key = reader.Read<Guid>("Key");

				// Data older than version 141 stops after Key, leaving every other property
				// untouched.
				if (version < 141)
				{
					// Then this is an old guid
					// We no longer store this, but we need to support it so people can upgrade
					return;
				}

				value.ReferenceKey = reader.Read<Guid?>("ReferenceKey");
				value.Binding = reader.Read<BindingKey>("Binding");
				value.Configs = reader.ReadSet<PipelineConfiguration>("Config").ToArray();

				// Content references are read from version 163 on; version 150 data, for example,
				// reads Config and gets an empty array here.
				if (version >= 163)
				{
					value.ContentReferences = reader.ReadSet<DependencyInfo>("ContentReference").ToArray();
				}
				else
				{
					value.ContentReferences = new DependencyInfo[0];
				}

				// The toolchain and hash are read from version 194 on; older data sets both to
				// null.
				if (version >= 194)
				{
					value.LastImportToolchain = reader.Read<ToolchainInfo>("LastImportToolchain");
					value.LastImportHash = reader.Read<string>("LastImportHash");
				}
				else
				{
					value.LastImportToolchain = null;
					value.LastImportHash = null;
				}
			}
		}
	}
}
