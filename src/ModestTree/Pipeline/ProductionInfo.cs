/*
 * Records the outcome of one production: its keys, validity, log messages, binding chain, output
 * keys, path table, dependencies, references and display metadata. Derived properties read the
 * first and last binding for the chain's input and output keys and test the Usage flags. Find
 * helpers scan the dependency and reference arrays linearly. The nested Serializer writes each
 * field by name, passing path-table values and the working directory through the writer's
 * relative-path conversion, and back through the reader's full-path conversion on read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Util;
using System.Linq;

namespace ModestTree.Pipeline
{
    public class ProductionInfo
    {
        public Guid ProductionKey;
        public string ProductionText;
        public Guid AssetKey;
        public bool IsValid;
        public PipelineLogSet Messages;
        public PipelinePlatforms Platforms;
        public BindingDeclaration.Usages Usage;
        public BindingDeclaration[] Bindings;
        public HashSet<Guid> OutputKeys;
        public SortedList<Guid, string> PathTable;
        public DependencyInfo[] Dependencies;
        public DependencyInfo[] References;
        public MetaFile MetaFile;
        public string WorkingDirectory;
        public DateTime LastModified;

        public object Value;
        public string DisplayName;
        public string Language;

        /// <summary>
        /// Bindings must be non-empty: an empty array throws IndexOutOfRangeException here.
        /// </summary>
        public BindingKey InputBindingKey
        {
            get
            {
                return Bindings[0].InBinding;
            }
        }

        /// <summary>
        /// With a single binding, both endpoint keys come from the same declaration.
        /// </summary>
        public BindingKey OutputBindingKey
        {
            get
            {
                return Bindings[Bindings.Length - 1].OutBinding;
            }
        }

        public bool IsImportToolchain
        {
            get
            {
                return Usage.HasAnyFlags(BindingDeclaration.Usages.Import);
            }
        }

        /// <summary>
        /// Derived from the Process usage flag.
        /// </summary>
        public bool IsExportToolchain
        {
            get
            {
                return Usage.HasAnyFlags(BindingDeclaration.Usages.Process);
            }
        }

        public DependencyInfo FindDependency(string referenceHash)
        {
            // Returns the first match in array order when several dependencies share a hash. A
            // null argument matches a dependency whose hash was cleared by a failed resolve.
            return Dependencies.FirstOrDefault(cur => cur.ContentHash == referenceHash);
        }

        // Returns null if not found
        public DependencyInfo FindReference(Guid referenceKey)
        {
            // Compares against the nullable ProductionKey, so references without a key never
            // match.
            return References.FirstOrDefault(cur => cur.ProductionKey == referenceKey);
        }

        public class Serializer : SerializerSimple<ProductionInfo>
        {
            /// <summary>
            /// Pairs are written in the SortedList's key order, with each path converted by the
            /// writer.
            /// </summary>
            void WritePathLookup(ISerializationWriter writer, string key, SortedList<Guid, string> items)
            {
                var writable = items.Select(cur => new KeyValuePair<Guid, string>(cur.Key, writer.MakeRelativePath(cur.Value)));
                writer.WriteSet<KeyValuePair<Guid, string>>(key, writable);
            }

            public override void SerializeContents(ProductionInfo value, ISerializationWriter writer)
            {
                writer.Write("ProductionKey", value.ProductionKey);
                writer.Write("ProductionText", value.ProductionText);
                writer.Write("AssetKey", value.AssetKey);
                writer.Write("IsValid", value.IsValid);
                writer.Write("Messages", value.Messages);
                writer.Write("Platforms", value.Platforms);
                writer.Write("Usage", value.Usage);
                writer.WriteSet<BindingDeclaration>("Binding", value.Bindings);
                writer.WriteSet<Guid>("OutputKey", value.OutputKeys);
                WritePathLookup(writer, "Path", value.PathTable);
                writer.WriteSet<DependencyInfo>("Dependency", value.Dependencies);
                writer.WriteSet<DependencyInfo>("Reference", value.References);
                writer.Write("MetaFile", value.MetaFile);
                writer.WritePath("WorkingDirectory", value.WorkingDirectory);
                writer.Write("LastModified", value.LastModified);
                writer.Write("Value", value.Value);
                writer.Write("DisplayName", value.DisplayName);
                writer.Write("Language", value.Language);
            }

            /// <summary>
            /// Repeated keys in the stored set collapse to one entry.
            /// </summary>
            HashSet<T> ReadKeySet<T>(int version, ISerializationReader reader, string key)
            {
                var result = new HashSet<T>();
                result.AddRange(reader.ReadSet<T>(key));
                return result;
            }

            SortedList<Guid, string> ReadPathLookup(int version, ISerializationReader reader, string key)
            {
                var result = new SortedList<Guid, string>();

                // SortedList.Add throws ArgumentException on a repeated Guid, so duplicate keys in
                // stored data make the read fail.
                foreach (var entry in reader.ReadSet<KeyValuePair<Guid, string>>(key))
                {
                    result.Add(entry.Key, reader.MakeFullPath(entry.Value));
                }

                return result;
            }

            /// <summary>
            /// Each name matches the one used in SerializeContents. The set-valued fields use the
            /// singular names passed to WriteSet.
            /// </summary>
            public override void DeserializeContents(ProductionInfo value, int version, ISerializationReader reader)
            {
                value.ProductionKey = reader.Read<Guid>("ProductionKey");
                value.ProductionText = reader.Read<string>("ProductionText");
                value.AssetKey = reader.Read<Guid>("AssetKey");
                value.IsValid = reader.Read<bool>("IsValid");
                value.Messages = reader.Read<PipelineLogSet>("Messages");
                value.Platforms = reader.Read<PipelinePlatforms>("Platforms");
                value.Usage = reader.Read<BindingDeclaration.Usages>("Usage");
                value.Bindings = reader.ReadSet<BindingDeclaration>("Binding").ToArray();
                value.OutputKeys = ReadKeySet<Guid>(version, reader, "OutputKey");
                value.PathTable = ReadPathLookup(version, reader, "Path");
                value.Dependencies = reader.ReadSet<DependencyInfo>("Dependency").ToArray();
                value.References = reader.ReadSet<DependencyInfo>("Reference").ToArray();
                value.MetaFile = reader.Read<MetaFile>("MetaFile");
                value.WorkingDirectory = reader.ReadPath("WorkingDirectory");
                value.LastModified = reader.Read<DateTime>("LastModified");
                value.Value = reader.Read<object>("Value");
                value.DisplayName = reader.Read<string>("DisplayName");
                value.Language = reader.Read<string>("Language");
            }
        }
    }
}
