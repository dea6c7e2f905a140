/*
 * Implements the pipeline client in-process. UpdateFileSystems loads the primary project and scans
 * it into the MetaTree. The Process methods build through import or process builders created per
 * call. Finished exports go through the ProductionCache, so they are reused across calls and
 * across runs over the same temp folder. Publishing exports build pairs, optionally follows their
 * references and dependencies through a production resolver, and records one manifest source per
 * production and one entry per output file. The deserialization error map is shared state keyed by
 * node path, cleared for a node when its meta file is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Runs scan, import, export and evaluate on this process, over the primary project's file
    /// system that the project provider loads, and keeps productions in the production cache.
    /// </summary>
    public class PipelineClient : IPipelineClient
    {
        readonly PipelineFacadeSettings _settings;
        readonly MetaTree _tree;
        readonly MetaRegistry _registry;
        readonly MetaUtil _metaUtil;
        readonly IProjectProvider _projectProvider;
        readonly ProductionCache _productionCache;
        readonly AssetHashCache _hashCache;
        readonly TempFileSystemProvider _tempFileSystem;
        /// <summary>
        /// Keyed by node path. SaveMetaFile removes a node's entry, and the map is exposed through
        /// DeserializeErrors.
        /// </summary>
        readonly Dictionary<string, DeserializationException> _deserializeErrors = new Dictionary<string, DeserializationException>();

        public PipelineClient(
            PipelineFacadeSettings settings, MetaTree tree, MetaRegistry registry, MetaUtil metaUtil,
            IProjectProvider projectProvider, ProductionCache productionCache, AssetHashCache hashCache,
            ProductionResolver.Factory productionResolverFactory, PipelineImportBuilder.Factory importBuilderFactory,
            PipelineProcessBuilder.Factory processBuilderFactory, PipelineCommandBuilder.Factory commandBuilderFactory)
        {
            _settings = settings;
            _tree = tree;
            _registry = registry;
            _metaUtil = metaUtil;
            _projectProvider = projectProvider;
            _productionCache = productionCache;
            _hashCache = hashCache;
            // Temp nodes from CreateTempNode live under a Temp subfolder of the project temp path,
            // apart from the Import working folders.
            _tempFileSystem = new TempFileSystemProvider(Path.Combine(settings.ProjectTempPath, "Temp"));
            // Productions kept by an earlier run over the same temp folder are read back now.
            _productionCache.Load(true);
            ProductionResolverFactory = productionResolverFactory;
            ImportBuilderFactory = importBuilderFactory;
            ProcessBuilderFactory = processBuilderFactory;
            CommandBuilderFactory = commandBuilderFactory;
        }

        /// <summary>
        /// When the settings lack a key or commit, they fall back to an empty key and an empty
        /// commit string, which are passed on to the project provider as they are.
        /// </summary>
        public Guid PrimaryProjectKey => _settings.ProjectKey ?? Guid.Empty;
        public string PrimaryCommit => _settings.ProjectCommitHash ?? "";
        public string TempDirectoryPath => _settings.ProjectTempPath;
        public bool ForceUpdateMetas => _settings.ForceUpdateMetas;
        public Dictionary<string, DeserializationException> DeserializeErrors => _deserializeErrors;

        public ProductionResolver.Factory ProductionResolverFactory { get; }
        public PipelineImportBuilder.Factory ImportBuilderFactory { get; }
        public PipelineProcessBuilder.Factory ProcessBuilderFactory { get; }
        public PipelineCommandBuilder.Factory CommandBuilderFactory { get; }

        /// <summary>
        /// Writes what the node holds now into its meta file and remembers it as saved, so the
        /// tracker no longer counts it as modified.
        /// </summary>
        public async Task SaveMetaFile(PipelineLog log, CancellationToken cancel, MetaNode node)
        {
            // Only primary-content nodes with source content and an asset key have a meta file to
            // write. Any other node is returned from without a change.
            if (!node.IsPrimaryContent || node.SourceContent == null || node.AssetKey == null)
                return;

            var meta = node.ExtractMetaInfo(_metaUtil);
            await _metaUtil.WriteMetaFile(log, cancel, node.SourceContent, meta);
            // This is recorded only after the write completes, so a failed write leaves the node's
            // saved state and its error entry as they were.
            node.SetSavedMetaFile(meta);
            _deserializeErrors.Remove(node.Path);
        }

        public MetaNode CreateTempNode(string name, BindingKey binding, PipelineConfiguration[] configs = null)
        {
            var node = new MetaNode(_tree, name);
            // Every temp node gets a fresh asset key, so repeated calls with one name never share
            // an asset key.
            node.AssetKey = Guid.NewGuid();
            node.BindingKey = binding;
            node.Configs = configs;
            node.IsPrimaryContent = true;
            // The content is opened in the temp file system by name alone, so the name is the
            // node's path inside the Temp folder.
            node.SourceContent = _tempFileSystem.OpenPath(name, binding.IsDirectory);
            return node;
        }

        public PipelineCommandBuilder CreateCommand(BindingDeclaration binding, PipelineConfiguration config, MetaNode[] nodes)
        {
            // The command covers all platforms, whatever the nodes' own settings.
            var builder = CommandBuilderFactory.Create(nodes, PipelinePlatforms.All);
            builder.SetBindingDeclaration(_metaUtil.Clone(binding, config));
            return builder;
        }

        public Task CleanHard(PipelineLog log, CancellationToken cancel)
        {
            _productionCache.Clear();
            return Task.CompletedTask;
        }

        public Task CleanAllProductions(PipelineLog log, CancellationToken cancel)
        {
            _productionCache.CleanAll();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the productions that the current tree's nodes still resolve to.
        /// </summary>
        public Task CleanUnreachableProductions(PipelineLog log, CancellationToken cancel)
        {
            var reachable = new HashSet<ProductionInfo>();
            // Only Process-usage productions are looked up, once for each toolchain in each
            // descendant's default toolchain list.
            foreach (var node in _tree.RootNode.AllDescendants)
            {
                foreach (var toolchain in node.DefaultToolchain)
                {
                    var production = _productionCache.FindProduction(_registry, node, toolchain, BindingDeclaration.Usages.Process);
                    if (production != null)
                        reachable.Add(production);
                }
            }
            _productionCache.CleanAllExcept(reachable);
            return Task.CompletedTask;
        }

        public Task CleanByLastAccess(PipelineLog log, CancellationToken cancel, DateTime cutoff)
        {
            _productionCache.CleanByLastAccessDate(cutoff);
            return Task.CompletedTask;
        }

        public Task CleanSpecific(PipelineLog log, CancellationToken cancel, HashSet<ProductionInfo> resolveSet)
        {
            _productionCache.CleanSpecific(resolveSet);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Everything runs in this process, so the connection is the primary project's file system.
        /// </summary>
        public Task InitializeConnections(PipelineLog log, CancellationToken cancel)
        {
            return UpdateFileSystems(log, cancel, false);
        }

        /// <summary>
        /// Loads the primary project's file system and scans it into the tree's root: every file
        /// and folder gets its node, and a node whose meta file is missing gets a new one, which the
        /// facade saves after the task.
        /// </summary>
        public async Task UpdateFileSystems(PipelineLog log, CancellationToken cancel, bool forceRefresh = false)
        {
            var fileSystem = await _projectProvider.GetFileSystem(log, cancel, PrimaryProjectKey, PrimaryCommit);
            // A forced refresh always reloads. Otherwise the provider decides, which for the git
            // provider means only until its first refresh.
            if (forceRefresh || await fileSystem.IsRefreshRequired(log, cancel))
                await fileSystem.RefreshContent(log, cancel);

            var root = _tree.RootNode;
            // The root's flags are set on every call, before the scan binds its children.
            root.IsPrimaryContent = true;
            root.BindingKey = BindingKey.DefaultDirectory;

            // Each scan gets a new production key and works in the temp path itself, not in a
            // folder of its own.
            var builder = ImportBuilderFactory.Create(log, root, Guid.NewGuid(), TempDirectoryPath);
            // Opening the empty path as a directory gives the project's root content.
            await builder.RunUpdateNodeBindings(log, cancel, root, fileSystem.OpenPath("", true));
        }

        public Task<bool> ProcessScan(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            var builder = ImportBuilderFactory.Create(log, node, Guid.NewGuid(), TempDirectoryPath);
            builder.InitializeContent(node.BindingKey, node.Content);
            return builder.RunScanToolchain(log, cancel, toolchain);
        }

        public async Task SetMetaConfiguration(PipelineLog log, CancellationToken cancel, MetaNode node,
            PipelineConfiguration[] newConfigs, bool updateBindings)
        {
            // Without updateBindings only the configs change. The node keeps its current binding,
            // and nothing is derived again from the new configs.
            if (!updateBindings)
            {
                node.Configs = newConfigs;
                return;
            }

            var builder = ImportBuilderFactory.Create(log, node, Guid.NewGuid(), TempDirectoryPath);
            await builder.RunUpdateNodeBindings(log, cancel, node, node.BindingKey, newConfigs);
        }

        public async Task<ProductionInfo> ProcessImport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            var key = Guid.NewGuid();
            // Each import works in its own folder, named by a fresh key under Import in the temp
            // path, so repeated imports of one node never share files.
            var workingDirectory = Path.Combine(TempDirectoryPath, "Import", key.ToString());
            var builder = ImportBuilderFactory.Create(log, node, key, workingDirectory);
            builder.InitializeContent(node.BindingKey, node.Content);
            var isValid = await builder.RunImportToolchain(log, cancel, toolchain);

            // These are recorded even when the import is invalid, so the node remembers its last
            // attempt, not its last success.
            node.LastImportToolchain = toolchain;
            node.LastImportHash = node.SourceContent?.Hash;
            return CreateProduction(builder, node, toolchain, isValid, BindingDeclaration.Usages.Import);
        }

        public Task<ProductionInfo> ProcessExport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            var cached = _productionCache.FindProduction(_registry, node, toolchain, BindingDeclaration.Usages.Process);
            // The cache matches on the node, its toolchain and what the toolchain looked up, not on
            // the node's own file: a production older than that file is made again.
            if (cached != null && cached.IsValid && !(node.SourceContent?.LastModified > cached.LastModified))
                return Task.FromResult(cached);
            // A cached production that is invalid or stale is cleaned before the rebuild, so the
            // lookup cannot find it again.
            if (cached != null)
                _productionCache.CleanSpecific(new HashSet<ProductionInfo> { cached });

            return RunProcess(log, cancel, node, toolchain, null, BindingDeclaration.Usages.Process);
        }

        public Task<ProductionInfo> ProcessEvaluate(PipelineLog log, CancellationToken cancel, MetaNode node,
            ToolchainInfo toolchain, object value = null)
        {
            // Evaluations never consult the cache; they always run the toolchain.
            return RunProcess(log, cancel, node, toolchain, value, BindingDeclaration.Usages.Process);
        }

        async Task<ProductionInfo> RunProcess(PipelineLog log, CancellationToken cancel, MetaNode node,
            ToolchainInfo toolchain, object value, BindingDeclaration.Usages usage)
        {
            var key = Guid.NewGuid();
            // Built in its own folder of the production cache; a valid export stays there, where
            // the next export of the node and a later pipeline over the same temp folder find it.
            var item = _productionCache.Start(node);

            // The builder works in the cache item's working path, so that folder becomes the
            // production's working directory.
            var builder = ProcessBuilderFactory.Create(log, node, toolchain.Platforms, key, item.WorkingPath);
            if (value != null)
                builder.InitializeValue(toolchain.InputBindingKey, value);
            else
                builder.InitializeContent(node.BindingKey, node.Content);

            var isValid = await builder.RunProcessToolchain(log, cancel, toolchain);
            // The toolchain's final output is the production's main output, under its own key.
            if (isValid && builder.OutputBinding.IsPath)
            {
                builder.OutputKeys.Add(builder.ProductionKey);
                builder.PathsTable[builder.ProductionKey] = await builder.OutputContent.GetFileFullPath(log, cancel);
            }
            var production = CreateProduction(builder, node, toolchain, isValid, usage);
            // Only a valid build from the node's content is kept with its size on disk. Invalid
            // builds and value evaluations end through EndEvaluate with size zero.
            if (isValid && value == null)
                _productionCache.EndBuild(item, production, PathUtil.GetFileOrDirectorySize(item.WorkingPath));
            else
                _productionCache.EndEvaluate(item, production, 0, true);
            return production;
        }

        ProductionInfo CreateProduction(PipelineBuilder builder, MetaNode node, ToolchainInfo toolchain,
            bool isValid, BindingDeclaration.Usages usage)
        {
            // A node without an asset key gets an empty Guid. LastModified is the build time,
            // which ProcessExport compares with the source file's time.
            return new ProductionInfo
            {
                ProductionKey = builder.ProductionKey,
                AssetKey = node.AssetKey ?? Guid.Empty,
                IsValid = isValid,
                Platforms = toolchain.Platforms,
                Usage = usage,
                Bindings = toolchain.Bindings,
                OutputKeys = builder.OutputKeys,
                PathTable = builder.PathsTable,
                Dependencies = builder.Dependencies.ToArray(),
                References = builder.References.ToArray(),
                WorkingDirectory = builder.WorkingDirectory,
                LastModified = DateTime.UtcNow,
                Value = builder.OutputBinding.IsValue ? builder.OutputValue : null,
                DisplayName = builder.DisplayName,
                Language = builder.Language,
            };
        }

        public async Task<FileManifest> BuildToManifest(PipelineLog log, CancellationToken cancel, PipelineBuildPair[] buildPairs,
            bool recursivePublish, PipelinePlatforms platform,
            PipelinePublishHandler applyCallback, PipelineRemotePathHandler remotePathCallback)
        {
            var sources = new List<FileManifestSource>();
            var files = new List<FileManifestEntry>();
            var isValid = await Publish(log, cancel, sources, files, buildPairs, null, recursivePublish, platform, applyCallback, remotePathCallback);
            // The manifest is closed as failed when any listed production is invalid.
            var manifest = new FileManifest(sources, files, default(EntryKey), false);
            manifest.Close(default(EntryKey), !isValid);
            return manifest;
        }

        public async Task<EvaluatedManifest> EvaluateToManifest(PipelineLog log, CancellationToken cancel,
            MetaNode node, ToolchainInfo toolchain, object value, PipelineBuildPair[] buildPairs,
            bool recursivePublish, PipelinePlatforms platform,
            PipelinePublishHandler applyCallback, PipelineRemotePathHandler remotePathCallback)
        {
            // The evaluation runs before the build pairs. Its references and dependencies join the
            // recursive walk, but the evaluated production itself is not listed unless the
            // resolver returns it.
            var production = await ProcessEvaluate(log, cancel, node, toolchain, value);
            var sources = new List<FileManifestSource>();
            var files = new List<FileManifestEntry>();
            var evaluated = new ProductionResolver.Result(node, toolchain, production);
            await Publish(log, cancel, sources, files, buildPairs, evaluated, recursivePublish, platform, applyCallback, remotePathCallback);
            var manifest = new EvaluatedManifest(sources, files);
            manifest.CloseValue(production, default(EntryKey), !production.IsValid);
            return manifest;
        }

        /// <summary>
        /// Exports the pairs and lists each production in the manifest: its node as a source and
        /// each file it exported as an entry, whose remote path the callback gives. With
        /// recursivePublish, what the productions (and the evaluated one) depend on and refer to
        /// is exported and listed too, once each. Returns whether every listed production is
        /// valid.
        /// </summary>
        async Task<bool> Publish(PipelineLog log, CancellationToken cancel, List<FileManifestSource> sources, List<FileManifestEntry> files,
            PipelineBuildPair[] buildPairs, ProductionResolver.Result? evaluated, bool recursivePublish, PipelinePlatforms platform,
            PipelinePublishHandler applyCallback, PipelineRemotePathHandler remotePathCallback)
        {
            var results = new List<ProductionResolver.Result>();
            // A null array publishes nothing. A pair without a toolchain takes the one its node
            // solves for the platform, and that choice is written back to the pair.
            foreach (var pair in buildPairs ?? new PipelineBuildPair[0])
            {
                var toolchain = pair.Toolchain ?? pair.Node.SolveToolchain(platform);
                pair.SelectedToolchain = toolchain;
                results.Add(new ProductionResolver.Result(pair.Node, toolchain, await ProcessExport(log, cancel, pair.Node, toolchain)));
            }

            if (recursivePublish)
            {
                // Each reference or dependency is resolved in the context of the production's node
                // and platforms.
                var resolver = ProductionResolverFactory.Create(true, true, true);
                foreach (var result in evaluated == null ? results.ToArray() : results.Append(evaluated.Value).ToArray())
                {
                    foreach (var dependency in result.Production.References.Concat(result.Production.Dependencies))
                        await resolver.Include(log, cancel, result.Node, dependency, result.Production.Platforms);
                }
                results.AddRange(resolver.Results);
            }

            var published = new HashSet<ProductionInfo>();
            var isValid = true;
            // published.Add returns false for a production already listed, so repeats from the
            // pairs and the resolver are listed once, in first-seen order.
            foreach (var result in results.Where(cur => published.Add(cur.Production)))
            {
                var production = result.Production;
                // The callback sees every listed production, valid or not, before its files are
                // listed.
                applyCallback?.Invoke(result.Node, production);
                isValid &= production.IsValid;

                var source = new FileManifestSource((SourceKey)production.AssetKey, (SourceKey)production.ProductionKey,
                    PathUtil.NormalizeDirectorySeparators(result.Node.Path, '/'));
                // Sources are de-duplicated as well, since different results can carry the same
                // node and production.
                if (!sources.Contains(source))
                    sources.Add(source);

                // Only dependencies that resolved to a production key are recorded on each file
                // entry.
                var dependencies = production.Dependencies.Where(cur => cur.ProductionKey.HasValue).Select(cur => cur.ProductionKey.Value).ToArray();
                // Output keys without a path, such as value outputs, get no entry.
                foreach (var key in production.OutputKeys.Where(production.PathTable.ContainsKey))
                {
                    var fullPath = production.PathTable[key];
                    // The local path is the production key followed by the file's path relative to
                    // the working directory, with forward slashes. For example, W/Textures/a.png
                    // in working directory W of production P becomes P/Textures/a.png.
                    var localPath = PathUtil.NormalizeDirectorySeparators(
                        PathUtil.Combine(production.ProductionKey.ToString(), PathUtil.GetRelativePath(fullPath, production.WorkingDirectory)), '/');
                    var info = new FileInfo(fullPath);
                    // When there is no remote path callback, or it returns null, the remote path
                    // is the local path.
                    files.Add(FileManifestEntry.CreateAssetEntry((EntryKey)key, source.AssetKey, localPath,
                        remotePathCallback?.Invoke(localPath) ?? localPath, dependencies, info.LastWriteTimeUtc, info.Length,
                        production.DisplayName, production.Language, production.IsValid));
                }
            }

            return isValid;
        }

        /// <summary>
        /// The hash of the file's content, as the content hash provider gives it.
        /// </summary>
        public async Task<string> CalculateProductionHash(PipelineLog log, CancellationToken cancel, string filePath)
        {
            // Hashes the whole file with SHA-1 on a pool thread. The token only keeps the work
            // from starting, since ComputeHash itself does not observe it.
            using (var stream = File.OpenRead(filePath))
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var hash = await Task.Run(() => sha.ComputeHash(stream), cancel);
                return PipelineUtil.HashToString(hash);
            }
        }
    }
}
