/*
 * Declares the client that drives the pipeline over a primary project and commit, and the layout
 * of the ServerBroadcast message. The client hands out factories for resolvers and for the import,
 * process and command builders. It also exposes task-returning operations for connecting, updating
 * file systems, scanning, importing, exporting, evaluating, building manifests and cleaning
 * productions. ServerBroadcast can be built in memory with Create or read from a binary stream
 * with Read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using ModestTree.Util.Debugging;
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Pipeline
{
    public interface IPipelineClient {
        Guid PrimaryProjectKey { get; }
        string PrimaryCommit { get; }

        string TempDirectoryPath { get; }
        bool ForceUpdateMetas { get; }

        /// <summary>
        /// A Dictionary keeps one DeserializationException per key, so a second error for the same
        /// key either replaces or collides with the first, depending on whether the indexer or Add
        /// is used.
        /// </summary>
        Dictionary<string, DeserializationException> DeserializeErrors { get; }

        ProductionResolver.Factory ProductionResolverFactory { get; }
        PipelineImportBuilder.Factory ImportBuilderFactory { get; }
        PipelineProcessBuilder.Factory ProcessBuilderFactory { get; }
        PipelineCommandBuilder.Factory CommandBuilderFactory { get; }

        Task SaveMetaFile(PipelineLog log, CancellationToken cancel, MetaNode node);
        /// <summary>
        /// configs defaults to null, so callers may omit it when creating a temp node.
        /// </summary>
        MetaNode CreateTempNode(string name, BindingKey binding,
            PipelineConfiguration[] configs = null);

        PipelineCommandBuilder CreateCommand(BindingDeclaration binding,
            PipelineConfiguration config, MetaNode[] nodes);

        Task CleanHard(PipelineLog log, CancellationToken cancel);
        Task CleanAllProductions(PipelineLog log, CancellationToken cancel);
        Task CleanUnreachableProductions(PipelineLog log, CancellationToken cancel);
        Task CleanByLastAccess(PipelineLog log, CancellationToken cancel, DateTime cutoff);
        /// <summary>
        /// The HashSet collapses duplicate ProductionInfo values under its equality comparer, so
        /// each production is passed only once.
        /// </summary>
        Task CleanSpecific(PipelineLog log, CancellationToken cancel, HashSet<ProductionInfo> resolveSet);

        Task InitializeConnections(PipelineLog log, CancellationToken cancel);
        Task UpdateFileSystems(PipelineLog log, CancellationToken cancel, bool forceRefresh = false);

        Task<bool> ProcessScan(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain);
        Task SetMetaConfiguration(
            PipelineLog log, CancellationToken cancel, MetaNode node,
            PipelineConfiguration[] newConfigs, bool updateBindings);

        Task<ProductionInfo> ProcessImport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain);
        Task<ProductionInfo> ProcessExport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain);
        Task<ProductionInfo> ProcessEvaluate(PipelineLog log, CancellationToken cancel, MetaNode node,
            ToolchainInfo toolchain, object value = null);

        /// <summary>
        /// BuildToManifest and EvaluateToManifest share the same trailing parameters. applyCallback
        /// has the PipelinePublishHandler shape (MetaNode, ProductionInfo), and remotePathCallback
        /// maps a local path string to a returned string.
        /// </summary>
        Task<FileManifest> BuildToManifest(PipelineLog log, CancellationToken cancel, PipelineBuildPair[] buildPairs,
            bool recursivePublish, PipelinePlatforms platform,
            PipelinePublishHandler applyCallback, PipelineRemotePathHandler remotePathCallback);

        Task<EvaluatedManifest> EvaluateToManifest(PipelineLog log, CancellationToken cancel,
            MetaNode node, ToolchainInfo toolchain, object value, PipelineBuildPair[] buildPairs,
            bool recursivePublish, PipelinePlatforms platform,
            PipelinePublishHandler applyCallback, PipelineRemotePathHandler remotePathCallback);

        Task<string> CalculateProductionHash(PipelineLog log, CancellationToken cancel, string filePath);
    }

    public static class UnityCommunicationProtocol {
        public class ServerBroadcast {
	        public string Path;
	        public int RecvPort;
	        public int SendPort;
            public bool Batchmode;

            /// <summary>
            /// Create takes sendPort before recvPort, matching Read's order rather than the order
            /// the fields are declared in.
            /// </summary>
            public static ServerBroadcast Create(string path, int sendPort, int recvPort, bool batchMode) {
                return new ServerBroadcast {
                    Path = path, 
                    SendPort = sendPort,
                    RecvPort = recvPort,
                    Batchmode = batchMode
                };
            }

            /// <summary>
            /// Reads the wire format in a fixed order: a BinaryReader length-prefixed string, then
            /// SendPort and RecvPort as 32-bit integers, then one boolean byte. A writer must emit
            /// the same order, or the ports swap and later fields are misread.
            /// </summary>
            public static ServerBroadcast Read(BinaryReader reader) {
                return new ServerBroadcast {
                    Path = reader.ReadString(),
                    SendPort = reader.ReadInt32(),
                    RecvPort = reader.ReadInt32(),
                    Batchmode = reader.ReadBoolean()
                };
            }
        }
    }
}
