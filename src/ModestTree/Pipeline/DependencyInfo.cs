/*
 * Describes one dependency of a pipeline production: how to locate the referenced meta node or
 * content (by asset key, or by a full or relative project or content path), which configuration to
 * solve its toolchain with, and the content hash and toolchain recorded at the last successful
 * resolve. Resolve first locates the node and content, then, unless the mode is Unprocessed,
 * obtains a toolchain. The toolchain comes from the node's default or from the registry, arranged
 * by ConfigurationType and by whether a result binding is required. UpdateFromResolve runs Resolve
 * and stores or clears the recorded hash and toolchain, optionally reporting whether they changed.
 * ToString builds a readable description, and the nested Serializer writes and reads every field
 * by name.
 */
using System;
using System.Text;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class DependencyInfo
    {
        /// <summary>
        /// Resolve has a branch for each of the five non-None values; None or any other value makes
        /// Resolve throw and makes ToString print INVALID.
        /// </summary>
        public enum LookupTypes
        {
            None,
            AssetKey,
            FullProjectPath,
            RelativeProjectPath,
            FullContentPath,
            RelativeContentPath,
        }

        /// <summary>
        /// Unprocessed skips toolchain solving. Default uses the node's default toolchain, and only
        /// when no result binding is required; with one it throws. Explicit uses Configuration
        /// alone, while Append and Prepend place Configuration after or before the node's own
        /// Configs.
        /// </summary>
        public enum ConfigurationTypes
        {
            Append,
            Prepend,
            Explicit,
            Unprocessed,
            Default,
        }

        public LookupTypes LookupType;
        /// <summary>
        /// Read only for AssetKey lookups, where Resolve takes .Value, so it must be set in that
        /// mode.
        /// </summary>
        public Guid? LookupKey;
        /// <summary>
        /// Read by the four path lookup types; how it is interpreted depends on which one.
        /// </summary>
        public string LookupPath;
        public ConfigurationTypes ConfigurationType;
        public PipelineConfiguration[] Configuration;
        /// <summary>
        /// When set, the toolchain is solved toward this single binding; in Unprocessed mode the
        /// found node's own BindingKey must equal it instead.
        /// </summary>
        public BindingKey? RequiredResultBinding;
        /// <summary>
        /// Matched by ProductionInfo.FindReference.
        /// </summary>
        public Guid? ProductionKey;
        /// <summary>
        /// Set by UpdateFromResolve from the resolved content; null after a failed resolve.
        /// </summary>
        public string ContentHash;
        /// <summary>
        /// Set alongside ContentHash; null after a failed resolve or when the mode is Unprocessed.
        /// </summary>
        public ToolchainInfo Toolchain;

        /// <summary>
        /// A shared zero-length array, so callers needing an empty dependency list need not
        /// allocate one.
        /// </summary>
        public static DependencyInfo[] EmptyArray = new DependencyInfo[0];

        /// <summary>
        /// A null LookupKey never equals a supplied Guid, because the lifted nullable comparison
        /// returns false.
        /// </summary>
        public bool IsReferenceMatch(LookupTypes lookupType, Guid lookupKey)
        {
            if (LookupType == lookupType)
            {
                return LookupKey == lookupKey;
            }

            return false;
        }

        public bool IsReferenceMatch(LookupTypes lookupType, string lookupPath)
        {
            // Paths are compared with PathComparer.Instance rather than plain string equality, so
            // that comparer's rules decide a match.
            return LookupType == lookupType && PathComparer.Instance.Equals(LookupPath, lookupPath);
        }

        public bool IsConfigurationMatch(DependencyInfo.ConfigurationTypes configurationType, PipelineConfiguration[] configuration)
        {
            // Null, empty and element-order handling of the arrays is decided by
            // PipelineConfiguration.Comparer.
            return this.ConfigurationType == configurationType
                && PipelineConfiguration.Comparer.Instance.Equals(this.Configuration, configuration);
        }

        /// <summary>
        /// Returns true only if the lookup succeeds and then either the Unprocessed binding check
        /// passes or the obtained toolchain is valid. The toolchain out value is null whenever the
        /// lookup fails or the mode is Unprocessed.
        /// </summary>
        public bool Resolve(
            MetaRegistry registry, MetaTree tree, MetaNode node, PipelinePlatforms platform,
            out MetaNode referencedNode, out ContentProvider referencedContent,
            out ToolchainInfo referencedToolchain)
        {
            if (!Resolve(registry, tree, node, platform, out referencedNode, out referencedContent))
            {
                referencedToolchain = null;
                return false;
            }
            
            // No toolchain is needed here: the found node is accepted as is, or must already
            // produce the required binding.
            if (ConfigurationType == ConfigurationTypes.Unprocessed)
            {
                referencedToolchain = null;
                if (RequiredResultBinding != null)
                {
                    return referencedNode.BindingKey == RequiredResultBinding;
                }

                return true;
            }

            // Calls the longer SolveToolchain overload with the required binding as the only
            // target. Configuration fills the third configuration slot for Append, the first for
            // Prepend, and the middle one alone for Explicit, with the node's Configs in the
            // middle for the first two. Default is not accepted here.
            if (RequiredResultBinding != null)
            {
                switch (ConfigurationType)
                {
                    case ConfigurationTypes.Explicit:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, false, new BindingKey[] {RequiredResultBinding.Value}, platform,
                            null, Configuration, null, true);
                        break;
                    case ConfigurationTypes.Append:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, false, new BindingKey[] { RequiredResultBinding.Value }, platform,
                            null, referencedNode.Configs, Configuration, true);
                        break;
                    case ConfigurationTypes.Prepend:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, false, new BindingKey[] { RequiredResultBinding.Value }, platform,
                            Configuration, referencedNode.Configs, null, true);
                        break;
                    default:
                        throw Assert.CreateException("invalid configuration type");
                }
            }
            else
            {
                switch (ConfigurationType)
                {
                    case ConfigurationTypes.Default:
                        // Bypasses the registry entirely, so Configuration is ignored for Default.
                        referencedToolchain = referencedNode.GetDefaultToolchain(platform);
                        break;
                    case ConfigurationTypes.Explicit:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, platform, null, Configuration, null);
                        break;
                    case ConfigurationTypes.Append:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, platform, null, referencedNode.Configs, Configuration);
                        break;
                    case ConfigurationTypes.Prepend:
                        referencedToolchain = registry.SolveToolchain(referencedNode.BindingKey, platform, Configuration, referencedNode.Configs, null);
                        break;
                    default:
                        throw Assert.CreateException("invalid configuration type");
                }
            }

            // A solved but invalid toolchain is still handed back through the out parameter while
            // the method returns false.
            return referencedToolchain.IsValid;
        }

        /// <summary>
        /// Locates the referenced node and content only. Relative and content-path lookups start
        /// from the given node, and full project paths and asset keys start from the tree argument.
        /// </summary>
        public bool Resolve(
            MetaRegistry registry, MetaTree tree, MetaNode node, PipelinePlatforms platform,
            out MetaNode referencedNode, out ContentProvider referencedContent)
        {
            switch (this.LookupType)
            {
                case LookupTypes.AssetKey:
                    // LookupKey.Value throws InvalidOperationException if no key was stored.
                    referencedNode = tree.RootNode.FindAll(LookupKey.Value);
                    referencedContent = referencedNode?.Content;
                    break;

                case LookupTypes.FullContentPath:
                    // Even the full content path needs a node, because the file system comes from
                    // that node's content and the match is searched in node.Tree, not in the tree
                    // argument.
                    Assert.That(node != null, "relative reference not supported by evaluated results");
                    referencedContent = node.Content.FileSystem.OpenPath(LookupPath);
                    referencedNode = node.Tree.RootNode.FindContentNode(referencedContent);
                    break;

                case LookupTypes.RelativeContentPath:
                    Assert.That(node != null, "relative reference not supported by evaluated results");
                    referencedContent = node.Content.OpenSiblingPath(LookupPath);
                    referencedNode = node.Tree.RootNode.FindContentNode(referencedContent);
                    break;

                case LookupTypes.FullProjectPath:
                    referencedNode = tree.RootNode.FindPath(LookupPath);
                    referencedContent = referencedNode?.Content;
                    break;

                case LookupTypes.RelativeProjectPath:
                    Assert.That(node != null, "relative reference not supported by evaluated results");
                    referencedNode = node.FindPath(LookupPath);
                    referencedContent = referencedNode?.Content;
                    break;

                default:
                    throw Assert.CreateException("invalid reference type");
            }

            // Out values may be non-null even when this returns false, for example content that
            // opened but matched no node.
            return referencedNode != null && referencedContent != null && referencedContent.Exists;
        }

        /// <summary>
        /// Clearing the hash and toolchain on failure means a later change check sees the
        /// dependency as modified once it resolves again.
        /// </summary>
        public bool UpdateFromResolve(MetaRegistry registry, MetaTree tree, MetaNode node, PipelinePlatforms platform)
        {
            MetaNode referencedNode;
            ContentProvider referencedContent;
            ToolchainInfo referencedToolchain;

            if (Resolve(registry, tree, node, platform, out referencedNode, out referencedContent, out referencedToolchain))
            {
                this.ContentHash = referencedContent.Hash;
                this.Toolchain = referencedToolchain;
                return true;
            }
            else
            {
                this.ContentHash = null;
                this.Toolchain = null;
                return false;
            }
        }

        public bool UpdateFromResolve(MetaRegistry registry, MetaTree tree, MetaNode node, PipelinePlatforms platform, out bool isModified)
        {
            MetaNode referencedNode;
            ContentProvider referencedContent;
            ToolchainInfo referencedToolchain;

            if (Resolve(registry, tree, node, platform, out referencedNode, out referencedContent, out referencedToolchain))
            {
                // String != compares values, so isModified is false only when the hash is
                // unchanged and ToolchainInfo.Compare finds the toolchains equal. A different hash
                // alone makes it true.
                isModified = this.ContentHash != referencedContent.Hash
                    || !ToolchainInfo.Compare(this.Toolchain, referencedToolchain);

                this.ContentHash = referencedContent.Hash;
                this.Toolchain = referencedToolchain;
                return true;
            }
            else
            {
                // Reports a change only if something had been recorded before; two failed resolves
                // in a row give false.
                isModified = (this.ContentHash != null) || this.Toolchain != null;
                this.ContentHash = null;
                this.Toolchain = null;
                return false;
            }
        }

        public override string ToString()
        {
            return ToString(null);
        }

        /// <summary>
        /// A given node's path replaces the lookup description, and the configuration suffix is
        /// added either way. For example, Append with configurations A and B gives "... with
        /// appended A, B", while Default with none gives "... using default configuration".
        /// </summary>
        public string ToString(MetaNode node)
        {
            var result = new StringBuilder();
            if (node != null)
            {
                result.Append("meta node '");
                result.Append(node.Path);
                result.Append("'");
            }
            else
            {
                switch (LookupType)
                {
                    case DependencyInfo.LookupTypes.AssetKey:
                        result.Append("asset key ");
                        result.Append(LookupKey?.ToString() ?? "NULL");
                        break;
                
                    case DependencyInfo.LookupTypes.FullProjectPath:
                        result.Append("full meta path '");
                        result.Append(LookupPath?.ToString() ?? "NULL");
                        result.Append("'");
                        break;

                    case DependencyInfo.LookupTypes.RelativeProjectPath:
                        result.Append("relative meta path '");
                        result.Append(LookupPath?.ToString() ?? "NULL");
                        result.Append("'");
                        break;

                    case DependencyInfo.LookupTypes.FullContentPath:
                        result.Append("full content path '");
                        result.Append(LookupPath?.ToString() ?? "NULL");
                        result.Append("'");
                        break;

                    case DependencyInfo.LookupTypes.RelativeContentPath:
                        result.Append("relative content path '");
                        result.Append(LookupPath?.ToString() ?? "NULL");
                        result.Append("'");
                        break;

                    default:
                        result.Append("INVALID");
                        break;
                }
            }

            if (Configuration != null && Configuration.Length > 0)
            {
                switch (ConfigurationType)
                {
                    case ConfigurationTypes.Append:
                        result.Append(" with appended ");
                        break;
                    case ConfigurationTypes.Prepend:
                        result.Append(" with prepended ");
                        break;
                    case ConfigurationTypes.Explicit:
                        result.Append(" using explicit configuration ");
                        break;
                    default:
                        // Unprocessed and Default land here, and Resolve uses Configuration for
                        // neither of them.
                        result.Append(" but will ignore the provided configuration ");
                        break;
                }
                
                // The first name is written before the loop so separators go only between entries;
                // null entries print a placeholder.
                result.Append(Configuration[0]?.Name ?? "NULL configuration");

                for (int i = 1; i < Configuration.Length; i++)
                {
                    result.Append(", ");
                    result.Append(Configuration[i]?.Name ?? "NULL configuration");
                }
            }
            else if (ConfigurationType == ConfigurationTypes.Default)
            {
                result.Append(" using default configuration");
            }
            else if (ConfigurationType == ConfigurationTypes.Explicit)
            {
                result.Append(" using explicit configuration");
            }

            return result.ToString();
        }

        /// <summary>
        /// Writes and reads each field under the same name. The nullable BindingKey uses the
        /// struct-nullable read and write calls.
        /// </summary>
        public class Serializer : SerializerSimple<DependencyInfo>
        {
            public override void DeserializeContents(DependencyInfo value, int version, ISerializationReader reader)
            {
                value.LookupType = reader.Read<LookupTypes>("LookupType");
                value.LookupKey = reader.Read<Guid?>("LookupKey");
                value.LookupPath = reader.Read<string>("LookupPath");
                value.ConfigurationType = reader.Read<ConfigurationTypes>("ConfigurationType");
                value.Configuration = reader.Read<PipelineConfiguration[]>("Configuration");
                value.RequiredResultBinding = reader.ReadStructNullable<BindingKey>("RequiredResultBinding");
                value.ProductionKey = reader.Read<Guid?>("ProductionKey");
                value.ContentHash = reader.Read<string>("ContentHash");
                value.Toolchain = reader.Read<ToolchainInfo>("Toolchain");
            }

            public override void SerializeContents(DependencyInfo value, ISerializationWriter writer)
            {
                writer.Write("LookupType", value.LookupType);
                writer.Write("LookupKey", value.LookupKey);
                writer.Write("LookupPath", value.LookupPath);
                writer.Write("ConfigurationType", value.ConfigurationType);
                writer.Write("Configuration", value.Configuration);
                writer.WriteStructNullable("RequiredResultBinding", value.RequiredResultBinding);
                writer.Write("ProductionKey", value.ProductionKey);
                writer.Write("ContentHash", value.ContentHash);
                writer.Write("Toolchain", value.Toolchain);
            }
        }
    }
}
