/*
 * Wraps a pipeline client in a single facade that builds its own dependency container, runs
 * asynchronous pipeline work one task at a time and finds commands. Create wires the settings,
 * registry, caches, project provider and client into a Zenject container, then resolves the facade
 * from it. Most asynchronous operations go through Enqueue, which runs each task under a one-slot
 * semaphore. After the task, Enqueue has the meta tracker scan a shared set of meta nodes and
 * saves every node in that set through the client. OpenProduction, ProcessEvaluate and
 * EvaluateToManifest solve toolchains from binding keys and evaluate temporary nodes, while
 * GetCommand, GetCommands and GetConversions match registry command bindings against node binding
 * keys and platforms.
 */
using ModestTree.Mellevo;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Owns the container it was resolved from: Dispose releases the semaphore and every
    /// IDisposable that container resolves.
    /// </summary>
    public class PipelineFacade : IDisposable
    {
        /// <summary>
        /// Initial count one, so at most one Enqueue body runs at a time; _modifiedMetas depends on
        /// this, because every queued call shares it without any other locking.
        /// </summary>
        readonly SemaphoreSlim _semaphore;

        readonly DiContainer _container;
        readonly MetaUtil _metaUtil;

        readonly IProjectProvider _projectProvider;
        readonly PipelineFacadeSettings _facadeSettings;

        readonly MetaRegistry _metaRegistry;
        readonly MetaTree _tree;
        readonly IPipelineClient _client;

        readonly AssetSyncCache _syncCache;
        readonly AssetHashCache _hashCache;
        readonly ProductionCache _productionCache;

        readonly ProductionResolver.Factory _productionResolverFactory;
        readonly PipelineImportBuilder.Factory _importBuilderFactory;
        readonly PipelineProcessBuilder.Factory _processBuilderFactory;
        readonly PipelineCommandBuilder.Factory _commandBuilderFactory;
        readonly ConvertCommand.Factory _convertCommandFactory;

        /// <summary>
        /// Built in the constructor over the same tree and production cache that the facade
        /// exposes; Enqueue hands it the shared set after each task.
        /// </summary>
        readonly MetaTracker _metaTracker = null;

        /// <summary>
        /// Default configuration given to commands created by the name-based GetCommand overloads
        /// and by GetCommands; it stays null until the CommandsConfig setter assigns it.
        /// </summary>
        PipelineConfiguration _commandsConfig;

        /// <summary>
        /// Passed to the tracker's scan in Enqueue, iterated for saving and emptied in Enqueue's
        /// finally block, so it only holds nodes from the task currently being finished.
        /// </summary>
        HashSet<MetaNode> _modifiedMetas = new HashSet<MetaNode>();

        public PipelineFacade(
            DiContainer container, MetaUtil metaUtil, MetaRegistry metaRegistry, IProjectProvider projectProvider,
            MetaTree tree, IPipelineClient client, AssetSyncCache syncCache, AssetHashCache hashCache, ProductionCache productionCache,
            ProductionResolver.Factory productionResolverFactory, PipelineImportBuilder.Factory importBuilderFactory, PipelineProcessBuilder.Factory processBuilderFactory,
            PipelineCommandBuilder.Factory commandBuilderFactory, ConvertCommand.Factory convertCommandFactory, PipelineFacadeSettings facadeSettings)
        {
            _container = container;
            _metaUtil = metaUtil;
            _metaRegistry = metaRegistry;
            _projectProvider = projectProvider;
            _facadeSettings = facadeSettings;
            _tree = tree;
            _client = client;
            _syncCache = syncCache;
            _hashCache = hashCache;
            _productionCache = productionCache;

            _productionResolverFactory = productionResolverFactory;
            _importBuilderFactory = importBuilderFactory;
            _processBuilderFactory = processBuilderFactory;
            _commandBuilderFactory = commandBuilderFactory;
            _convertCommandFactory = convertCommandFactory;

            // The tracker needs the tree and production cache, so it is built here, after those
            // fields are assigned, instead of being injected.
            _metaTracker = new MetaTracker(_tree, _productionCache, true);
            _semaphore = new SemaphoreSlim(1);
        }

        public void Dispose()
        {
            _semaphore.Dispose();

            // Every IDisposable the container can resolve is disposed here, so the services that
            // Create set up are released along with the facade.
            foreach (var disposable in _container.ResolveAll<IDisposable>())
            {
                disposable.Dispose();
            }
        }

        public static PipelineFacade Create(PipelineFacadeSettings facadeSettings)
        {
            // Relative paths are made absolute against the process's current directory before
            // anything else reads them; null, empty and whitespace-only values are left as they
            // are.
            if (!String.IsNullOrWhiteSpace(facadeSettings.PipelineDataPath))
            {
                facadeSettings.PipelineDataPath = Path.GetFullPath(facadeSettings.PipelineDataPath);
            }

            if (!String.IsNullOrWhiteSpace(facadeSettings.ProjectPath))
            {
                facadeSettings.ProjectPath = Path.GetFullPath(facadeSettings.ProjectPath);
            }

            if (!String.IsNullOrWhiteSpace(facadeSettings.ProjectTempPath))
            {
                facadeSettings.ProjectTempPath = Path.GetFullPath(facadeSettings.ProjectTempPath);
            }

            // A fresh container for each facade, so two facades created this way share no
            // services.
            var container = new DiContainer(false);

            container.BindInstance<PipelineFacadeSettings>(facadeSettings).AsSingle();
            container.Bind<PipelinePromptUtil>().FromInstance(facadeSettings.PromptsUtil).AsSingle();

            // Full standalone setup: unlike the second Create overload, this one installs the meta
            // registry, project provider and local caches itself and reads plugins from the
            // settings.
            PipelineFacadeInstallUtil.InstallFacade(container);
            PipelineFacadeInstallUtil.InstallMetaRegistry(container);
            PipelineFacadeInstallUtil.InstallMetaSerialization(container);
            PipelineFacadeInstallUtil.InstallPluginsFromSettings(container, facadeSettings);

            // Maps the facade settings onto the portal provider's settings field by field; the
            // local portal address is fixed, and the remote one comes from the settings.
            var provider_settings = new PortalProjectProvider.Settings()
            {
                LocalPortalUrl = "http://127.0.0.1:8212",
                RemotePortalUrl = facadeSettings.PortalServer,
                PortalAuthToken = facadeSettings.ConnectionToken,
                RootProjectKey = facadeSettings.ProjectKey,
                RootProjectPath = facadeSettings.ProjectPath,
                RootProjectCommit = facadeSettings.ProjectCommitHash,
                TempPath = facadeSettings.ProjectTempPath,
                ProjectSources = facadeSettings.ProjectSources,
                ProxyUrl = facadeSettings.ProxyUrl,
                ProxyUsername = facadeSettings.ProxyUsername,
                ProxyPassword = facadeSettings.ProxyPassword,
                ProxyDomain = facadeSettings.ProxyDomain,
                DebugNetworkDelay = facadeSettings.DebugNetworkDelay,
            };

            PipelineFacadeInstallUtil.InstallProjectProvider(container, provider_settings);
            // The local caches are placed under the temp path that was normalized above.
            PipelineFacadeInstallUtil.InstallLocalCaches(container, facadeSettings.ProjectTempPath);

            // Registers one shared factory that produces a PipelineNetAgent from a TcpClient.
            container.BindFactory<System.Net.Sockets.TcpClient, PipelineNetAgent, PipelineNetAgent.Factory>().AsSingle();
            container.BindInterfacesAndSelfTo<PipelineClient>().AsSingle();
            container.ResolveRoots();

            // Every constructor argument of the facade is drawn from the bindings made above.
            var facade = container.Resolve<PipelineFacade>();

            // The prompt helper may be absent; when present, it receives the finished facade.
            // Plugin configs are saved only after that, and only in this overload.
            facadeSettings.PromptsUtil?.InitializePipelineFacade(facade);
            facadeSettings.SavePluginConfigs();

            return facade;
        }

        /// <summary>
        /// Builds a facade over a registry, caches and project provider that the caller already
        /// holds. This overload does not normalize the paths in the settings, install plugins or
        /// save plugin configs.
        /// </summary>
        public static PipelineFacade Create(
            PipelineFacadeSettings facadeSettings, MetaRegistry metaRegistry, AssetSyncCache assetSyncCache,
            AssetHashCache assetHashCache, ProductionCache productionCache, IProjectProvider projectProvider)
        {
            var container = new DiContainer(false);

            container.BindInstance<PipelineFacadeSettings>(facadeSettings).AsSingle();
            container.Bind<PipelinePromptUtil>().FromInstance(facadeSettings.PromptsUtil).AsSingle();

            PipelineFacadeInstallUtil.InstallFacade(container);
            PipelineFacadeInstallUtil.InstallMetaSerialization(container);

            // These caller-supplied instances take the place of the install calls that the other
            // overload makes for the registry, the caches and the project provider.
            container.BindInstance<MetaRegistry>(metaRegistry).AsSingle();
            container.BindInstance<AssetSyncCache>(assetSyncCache).AsSingle();
            container.BindInstance<AssetHashCache>(assetHashCache).AsSingle();
            container.BindInstance<ProductionCache>(productionCache).AsSingle();
            container.BindInstance<IProjectProvider>(projectProvider).AsSingle();

            container.BindFactory<System.Net.Sockets.TcpClient, PipelineNetAgent, PipelineNetAgent.Factory>().AsSingle();
            container.BindInterfacesAndSelfTo<PipelineClient>().AsSingle();

            container.ResolveRoots();

            var facade = container.Resolve<PipelineFacade>();
            facadeSettings.PromptsUtil?.InitializePipelineFacade(facade);

            return facade;
        }

        public IPipelineClient Client => _client;
        public MetaRegistry MetaRegistry => _metaRegistry;
        public PipelineFacadeSettings FacadeSettings => _facadeSettings;

        public ProductionCache ProductionCache => _productionCache;
        public AssetSyncCache LocalSyncCache => _syncCache;
        public AssetHashCache LocalHashesCache => _hashCache;

        public MetaTracker MetaTracker => _metaTracker;
        public MetaTree MetaTree => _tree;
        public MetaNode MetaRoot => _tree.RootNode;

        public MetaUtil MetaUtil => _metaUtil;
        public PipelineConfiguration CommandsConfig { get => _commandsConfig; set => _commandsConfig = value; }

        public IProjectProvider ProjectProvider => _projectProvider;

        /// <summary>
        /// Handlers are attached to and removed from the tracker directly; the facade keeps no list
        /// of its own.
        /// </summary>
        public event MetaTracker.DeserializeFailedEventHandler DeserializeFailed { add { _metaTracker.DeserializeFailed += value; } remove { _metaTracker.DeserializeFailed -= value; } }

        // asynchronous tasks are all queued using this function to allow it to track meta info that may be modified as part of asynchronous tasks.
        public async Task<T> Enqueue<T>(PipelineLog log, CancellationToken token, Func<Task<T>> taskGenerator)
        {
            // The wait sits outside the try, so a cancelled wait throws without reaching the
            // finally and never releases a slot it did not take. SemaphoreSlim is not reentrant,
            // so a taskGenerator that calls another queued facade method would wait on itself
            // forever.
            await _semaphore.WaitAsync(token);
            try
            {
                var result = await taskGenerator();
                // Runs only if the task completed without throwing. The tracker receives the
                // shared set together with the client's deserialize errors, and the loop below
                // saves every node left in the set.
                _metaTracker.ScanForEvents(_modifiedMetas, new DeserializeEventArgs(_client.DeserializeErrors));

                foreach (var node in _modifiedMetas)
                {
                    // The saves use CancellationToken.None, so the caller's token does not cancel
                    // them once the task itself has finished.
                    await _client.SaveMetaFile(log, CancellationToken.None, node);
                }

                return result;
            }
            finally
            {
                // Cleared even when the task or a save throws, so no node carries over into the
                // next queued call.
                _modifiedMetas.Clear();
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Same sequence as the generic overload, for tasks that return no result.
        /// </summary>
        public async Task Enqueue(PipelineLog log, CancellationToken token, Func<Task> taskGenerator)
        {
            await _semaphore.WaitAsync(token);
            try
            {
                await taskGenerator();
                _metaTracker.ScanForEvents(_modifiedMetas, new DeserializeEventArgs(_client.DeserializeErrors));

                foreach (var node in _modifiedMetas)
                {
                    await _client.SaveMetaFile(log, CancellationToken.None, node);
                }
            }
            finally
            {
                _modifiedMetas.Clear();
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Each of these wrappers routes a single client call through Enqueue, so the calls run one
        /// at a time and are followed by the meta save pass.
        /// </summary>
        public Task CleanHard(PipelineLog log, CancellationToken cancel) => Enqueue(log, cancel, () => _client.CleanHard(log, cancel));
        public Task CleanAllProductions(PipelineLog log, CancellationToken cancel) => Enqueue(log, cancel, () => _client.CleanAllProductions(log, cancel));
        public Task CleanUnreachableProductions(PipelineLog log, CancellationToken cancel) => Enqueue(log, cancel, () => _client.CleanUnreachableProductions(log, cancel));
        public Task CleanByLastAccess(PipelineLog log, CancellationToken cancel, DateTime cutoff) => Enqueue(log, cancel, () => _client.CleanByLastAccess(log, cancel, cutoff));
        public Task CleanSpecific(PipelineLog log, CancellationToken cancel, HashSet<ProductionInfo> productions) => Enqueue(log, cancel, () => _client.CleanSpecific(log, cancel, productions));
        public Task InitializeConnections(PipelineLog log, CancellationToken cancel) => Enqueue(log, cancel, () => _client.InitializeConnections(log, cancel));
        public Task UpdateFileSystems(PipelineLog log, CancellationToken cancel, bool forceRefresh) => Enqueue(log, cancel, () => _client.UpdateFileSystems(log, cancel, forceRefresh));
        public Task<bool> ProcessScan(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain) => Enqueue(log, cancel, () => _client.ProcessScan(log, cancel, node, toolchain));
        public Task SetMetaConfiguration(PipelineLog log, CancellationToken cancel, MetaNode node, PipelineConfiguration[] newConfigs, bool updateBindings) => Enqueue(log, cancel, () => _client.SetMetaConfiguration(log, cancel, node, newConfigs, updateBindings));
        public Task<ProductionInfo> ProcessImport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain) => Enqueue(log, cancel, () => _client.ProcessImport(log, cancel, node, toolchain));
        public Task<ProductionInfo> ProcessExport(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain) => Enqueue(log, cancel, () => _client.ProcessExport(log, cancel, node, toolchain));
        public Task<ProductionInfo> ProcessEvaluate(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain, object value) => Enqueue(log, cancel, () => _client.ProcessEvaluate(log, cancel, node, toolchain, value));
        /// <summary>
        /// Evaluates an in-memory value. A temporary node typed by TInput is created with the given
        /// configs, a toolchain is solved from it to TOutput for the platform, and the client
        /// evaluates the value along that toolchain. The result is checked to be a TOutput but is
        /// returned as the raw ProductionInfo.
        /// </summary>
        public Task<ProductionInfo> ProcessEvaluate<TInput, TOutput>(PipelineLog log, CancellationToken cancel, TInput value, PipelinePlatforms platform, params PipelineConfiguration[] configs) where TOutput : class => Enqueue(log, cancel, async () =>
        {
            var node = _client.CreateTempNode("temp value", BindingKey.FromType<TInput>(), configs);
            var toolchain = node.SolveToolchain(platform, BindingKey.FromType<TOutput>());
            Assert.That(toolchain.IsValid, "toolchain is not valid");

            var production = await _client.ProcessEvaluate(log, cancel, node, toolchain, value);
            Assert.That(production.IsValid, "production is not valid");
            Assert.That(production.Value is TOutput, "production did not return the expected result");

            return production;
        });

        /// <summary>
        /// Passes a null configuration array through to CreateTempNode.
        /// </summary>
        public Task<ProductionInfo> ProcessEvaluate<TInput, TOutput>(PipelineLog log, CancellationToken cancel, TInput value, PipelinePlatforms platform) where TOutput : class => ProcessEvaluate<TInput, TOutput>(log, cancel, value, platform, null);

        /// <summary>
        /// Not queued itself: the toolchain is solved before any lock is taken, and only
        /// ProcessExport runs inside Enqueue. An invalid production fails the assertion; otherwise
        /// Value is cast straight to TOutput.
        /// </summary>
        public async Task<TOutput> ProcessToValue<TOutput>(PipelineLog log, CancellationToken cancel, MetaNode node, PipelinePlatforms platform)
        {
            var toolchain = _metaRegistry.SolveToolchain(node.BindingKey, BindingKey.FromType<TOutput>(), platform);
            var production = await ProcessExport(log, cancel, node, toolchain);

            Assert.That(production.IsValid, "could not process {0} to {1}", node, typeof(TOutput).PrettyName());

            return (TOutput)production.Value;
        }

        public Task<FileManifest> BuildToManifest(PipelineLog log, CancellationToken cancel, MetaNode[] nodes, PipelinePlatforms platform, PipelinePublishHandler applyCallback = null, PipelineRemotePathHandler remotePathCallback = null)
        {
            // Each node becomes a pair whose second element is null, and publishing is recursive;
            // the other overload lets the caller control both.
            var build_pairs = nodes.Select(cur => new PipelineBuildPair(cur, null)).ToArray();
            return Enqueue(log, cancel, () => _client.BuildToManifest(log, cancel, build_pairs, true, platform, applyCallback, remotePathCallback));
        }

        public Task<FileManifest> BuildToManifest(PipelineLog log, CancellationToken cancel, PipelineBuildPair[] buildPairs, bool recursivePublish, PipelinePlatforms platform, PipelinePublishHandler applyCallback = null, PipelineRemotePathHandler remotePathCallback = null)
        {
            return Enqueue(log, cancel, () => _client.BuildToManifest(log, cancel, buildPairs, recursivePublish, platform, applyCallback, remotePathCallback));
        }

        /// <summary>
        /// Works like the generic ProcessEvaluate, but the temporary node is evaluated into a
        /// manifest together with any extra nodes, and publishing is recursive.
        /// </summary>
        public Task<EvaluatedManifest> EvaluateToManifest<TInput, TOutput>(PipelineLog log, CancellationToken cancel, TInput value, PipelineConfiguration[] configs, MetaNode[] extraNodes, PipelinePlatforms platform, PipelinePublishHandler applyCallback = null, PipelineRemotePathHandler remotePathCallback = null) where TOutput : class => Enqueue(log, cancel, async () =>
        {
            var node = _client.CreateTempNode("temp value", BindingKey.FromType<TInput>(), configs);
            var toolchain = node.SolveToolchain(platform, BindingKey.FromType<TOutput>());
            Assert.That(toolchain.IsValid, "toolchain is not valid");

            // When extraNodes is null, the pair array stays null and is passed to the client as
            // is.
            var build_pairs = extraNodes?.Select(cur => new PipelineBuildPair(cur, null)).ToArray();
            var manifest = await _client.EvaluateToManifest(log, cancel, node, toolchain, value, build_pairs, true, platform, applyCallback, remotePathCallback);

            // Only the evaluated production's type is checked here; the manifest is returned
            // unchanged.
            Assert.That(manifest.Production.Value is TOutput, "production did not return the expected result");

            return manifest;
        });

        /// <summary>
        /// Wraps each node in a pair whose second element is null and publishes recursively, as the
        /// array overload of BuildToManifest does.
        /// </summary>
        public Task<EvaluatedManifest> EvaluateToManifest(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain, object value, MetaNode[] nodes, PipelinePlatforms platform, PipelinePublishHandler applyCallback = null, PipelineRemotePathHandler remotePathCallback = null)
        {
            var build_pairs = nodes.Select(cur => new PipelineBuildPair(cur, null)).ToArray();
            return Enqueue(log, cancel, () => _client.EvaluateToManifest(log, cancel, node, toolchain, value, build_pairs, true, platform, applyCallback, remotePathCallback));
        }

        public Task<EvaluatedManifest> EvaluateToManifest(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain, object value, PipelineBuildPair[] buildPairs, bool recursivePublish, PipelinePlatforms platform, PipelinePublishHandler applyCallback = null, PipelineRemotePathHandler remotePathCallback = null)
        {
            return Enqueue(log, cancel, () => _client.EvaluateToManifest(log, cancel, node, toolchain, value, buildPairs, recursivePublish, platform, applyCallback, remotePathCallback));
        }

        /// <summary>
        /// Finds a command bound under this configuration's name for the nodes and platform,
        /// validates it and runs it. A missing command or a failed validation is logged, not
        /// thrown, so the returned task completes normally in every case.
        /// </summary>
        public async Task PublishZip(PipelineLog log, CancellationToken cancel, MetaNode[] metaNodes, PipelinePlatforms platform, string outputPath)
        {
            var command_args = new PipelineConfiguration("Pipeline.PublishZip");
            // The OutputPath entry travels inside the configuration, which the matched command
            // receives in place of CommandsConfig.
            command_args.Add<string>("OutputPath", outputPath, true);

            var publishCommand = GetCommand(command_args, metaNodes, platform);

            if (publishCommand == null)
            {
                log.Error("publish command not found");
            }
            else if (!await publishCommand.ValidateCommand(log, cancel))
            {
                log.Error("publish command failed validation");
            }
            else
            {
                await publishCommand.RunCommand(log, cancel);
            }
        }

        /// <summary>
        /// Same flow as PublishZip; only the configuration name that is looked up differs.
        /// </summary>
        public async Task PublishDirectory(PipelineLog log, CancellationToken cancel, MetaNode[] metaNodes, PipelinePlatforms platform, string outputPath)
        {
            var command_args = new PipelineConfiguration("Pipeline.PublishDirectory");
            command_args.Add<string>("OutputPath", outputPath, true);

            var publishCommand = GetCommand(command_args, metaNodes, platform);

            if (publishCommand == null)
            {
                log.Error("publish command not found");
            }
            else if (!await publishCommand.ValidateCommand(log, cancel))
            {
                log.Error("publish command failed validation");
            }
            else
            {
                await publishCommand.RunCommand(log, cancel);
            }
        }

        /// <summary>
        /// Reports whether a full build succeeds. The publish callback clears success for any
        /// invalid production, and any exception from the build, cancellation included, also yields
        /// false.
        /// </summary>
        public async Task<bool> ValidateManifest(PipelineLog log, CancellationToken cancel, MetaNode[] nodes, PipelinePlatforms platform)
        {
            bool success = true;

            try
            {
                var publish_callback = new PipelinePublishHandler((MetaNode node, ProductionInfo production) =>
                {
                    if (!production.IsValid)
                    {
                        success = false;
                    }
                });

                // The callback runs during the queued build, so success is read only after the
                // await completes.
                await this.BuildToManifest(log, cancel, nodes, platform, publish_callback, null);
            }
            catch
            {
                success = false;
            }

            return success;
        }

        public Task<List<ProductionResolver.Result>> ResolveProductions(PipelineLog log, CancellationToken cancel, bool processToolchains, bool expandReferences, bool expandDependencies, PipelinePlatforms platform, IEnumerable<MetaNode> nodes) => Enqueue(log, cancel, async () =>
        {
            // The three flags go to the resolver factory in this order: process toolchains, expand
            // references, expand dependencies.
            var resolver = _productionResolverFactory.Create(processToolchains, expandReferences, expandDependencies);

            // Each single flag in platform is resolved against every node, with all results
            // gathered in one resolver. nodes is enumerated once per flag, so a lazy sequence runs
            // again each time.
            foreach (var curPlatform in platform.GetFlags())
            {
                foreach (var node in nodes)
                {
                    await resolver.Include(log, cancel, node, curPlatform);
                }
            }

            return resolver.Results;
        });

        public Task<List<ProductionResolver.Result>> SolveExport(PipelineLog log, CancellationToken cancel, PipelinePlatforms platform, IEnumerable<MetaNode> nodes) => Enqueue(log, cancel, async () =>
        {
            // Fixed flags: toolchains are processed and references expanded, but dependencies are
            // not; otherwise the walk is the same as in ResolveProductions.
            var resolver = _productionResolverFactory.Create(true, true, false);

            foreach (var curPlatform in platform.GetFlags())
            {
                foreach (var node in nodes)
                {
                    await resolver.Include(log, cancel, node, curPlatform);
                }
            }

            return resolver.Results;
        });

        /// <summary>
        /// The key is looked up first as a meta node anywhere under the root, then as an output in
        /// the production cache. If neither knows it, a PipelineException is thrown at the call
        /// rather than through a task. The platform matters only on the node path; a cached
        /// production is opened with its own platforms.
        /// </summary>
        public Task<T> OpenProduction<T>(PipelineLog log, CancellationToken cancel, PipelinePlatforms platform, Guid key)
        {
            var node = _tree.RootNode.FindAll(key);

            if(node != null)
            {
                return OpenProduction<T>(log, cancel, platform, node);
            }

            // Reached only when no node in the tree has the key.
            var production = _productionCache.FindOutput(key);

            if (production != null)
            {
                return OpenProduction<T>(log, cancel, production, key);
            }
            else
            {
                throw new PipelineException("Missing Asset Reference", key);
            }
        }

        public Task<T> OpenProduction<T>(PipelineLog log, CancellationToken cancel, PipelinePlatforms platform, MetaNode node)
        {
            // Uses the node's default toolchain for the platform; an invalid one fails the
            // assertion in the next overload.
            return OpenProduction<T>(log, cancel, node, node.GetDefaultToolchain(platform));
        }

        /// <summary>
        /// Works in two stages: the node is exported along the toolchain, then the exported file is
        /// evaluated again into a value of type T. The toolchain assertion runs before queueing, so
        /// it fails at the call instead of inside the returned task.
        /// </summary>
        public Task<T> OpenProduction<T>(PipelineLog log, CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            Assert.That(toolchain.IsValid, "toolchain is not valid");

            return Enqueue(log, cancel, async () =>
            {
                var source_production = await _client.ProcessExport(log, cancel, node, toolchain);
                var source_key = source_production.ProductionKey;
                // The exported file's name, taken from the production's path table, decides which
                // binding key the second stage starts from.
                var source_binding = BindingKey.FromFileName(source_production.PathTable[source_key]);

                var value_binding = BindingKey.FromType<T>();
                // Solved across all platforms of the exported production, not for a single
                // platform.
                var value_toolchain = _metaRegistry.SolveToolchain(source_binding, value_binding, source_production.Platforms);
                Assert.That(value_toolchain.IsValid, "toolchain is not valid");

                // The temporary node reads its content directly from the exported production by
                // key, and it is evaluated with a null value.
                var value_root = _client.CreateTempNode("temp value", source_binding);
                value_root.SourceContent = new ProductionFileSystemProvider(source_production).OpenKey(source_key);

                var value_production = await _client.ProcessEvaluate(log, cancel, value_root, value_toolchain, null);
                Assert.That(value_production.IsValid, "production is not valid");
                Assert.That(value_production.Value is T, "production did not return the expected result");

                return (T)value_production.Value;
            });
        }

        public Task<T> OpenProduction<T>(PipelineLog log, CancellationToken cancel, ProductionInfo production)
        {
            return OpenProduction<T>(log, cancel, production, production.ProductionKey);
        }

        /// <summary>
        /// Runs only the second stage; key may name any entry in the production's path table, not
        /// just its main key.
        /// </summary>
        public Task<T> OpenProduction<T>(PipelineLog log, CancellationToken cancel, ProductionInfo production, Guid key) => Enqueue(log, cancel, async () =>
        {
            var source_binding = BindingKey.FromFileName(production.PathTable[key]);

            var value_binding = BindingKey.FromType<T>();
            var value_toolchain = _metaRegistry.SolveToolchain(source_binding, value_binding, production.Platforms);
            Assert.That(value_toolchain.IsValid, "toolchain is not valid");

            var value_root = _client.CreateTempNode("temp value", source_binding);
            value_root.SourceContent = new ProductionFileSystemProvider(production).OpenKey(key);

            var value_production = await _client.ProcessEvaluate(log, cancel, value_root, value_toolchain, null);
            Assert.That(value_production.IsValid, "production is not valid");
            Assert.That(value_production.Value is T, "production did not return the expected result");

            return (T)value_production.Value;
        });

        /// <summary>
        /// Walks from node up through its parents, stopping after the first level when
        /// includeParents is false. It returns the first registry binding whose input converts to
        /// the current level's binding key, whose name matches case-insensitively and whose
        /// platforms overlap. A match found on a parent still builds the command for the original
        /// node, using CommandsConfig. Returns null when nothing matches.
        /// </summary>
        public PipelineFacadeCommand GetCommand(string name, MetaNode node, PipelinePlatforms platform, bool includeParents)
        {
            for (var curNode = node; curNode != null; curNode = curNode.Parent)
            {
                var bindings = _metaRegistry.FindCommandBinding();
                foreach (var binding in bindings)
                {
                    if (binding.InBinding.IsConvertableTo(curNode.BindingKey) &&
                        binding.LookupName.CaseInsensitiveEquals(name) &&
                        binding.Platforms.HasAnyFlags(platform))
                        return new PipelineFacadeCommand(this, _client.CreateCommand(binding, _commandsConfig, new MetaNode[] { node }));
                }

                if (!includeParents)
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns the first binding, in registry order, that matches the name and platform and
        /// whose input converts to every node's binding key; returns null if there is none.
        /// </summary>
        public PipelineFacadeCommand GetCommand(string name, MetaNode[] nodes, PipelinePlatforms platform)
        {
            var bindings = _metaRegistry.FindCommandBinding();
            foreach (var binding in bindings)
            {
                // Enumerable.All is true for an empty array, and in the else branch the name and
                // platform checks sit inside the lambda. Without this branch, an empty array would
                // accept the first binding whatever its name.
                if (nodes.Length == 0)
                {
                    if (!binding.LookupName.CaseInsensitiveEquals(name))
                        continue;

                    if (!binding.Platforms.HasAnyFlags(platform))
                        continue;
                }
                else
                {
                    var matches = nodes.All(node =>
                        binding.InBinding.IsConvertableTo(node.BindingKey) &&
                        binding.LookupName.CaseInsensitiveEquals(name) &&
                        binding.Platforms.HasAnyFlags(platform));

                    if (!matches)
                        continue;
                }

                return new PipelineFacadeCommand(this, _client.CreateCommand(binding, _commandsConfig, nodes));
            }

            return null;
        }

        /// <summary>
        /// Like the name overload, but the name comes from config, and config itself is passed to
        /// the created command instead of CommandsConfig.
        /// </summary>
        public PipelineFacadeCommand GetCommand(PipelineConfiguration config, MetaNode[] nodes, PipelinePlatforms platform)
        {
            var bindings = _metaRegistry.FindCommandBinding();
            foreach (var binding in bindings)
            {
                // The name and platform are checked outside the lambda, so an empty nodes array
                // still only accepts a binding with the matching name and platform.
                var matches = binding.LookupName.CaseInsensitiveEquals(config.Name) &&
                    binding.Platforms.HasAnyFlags(platform) &&
                    nodes.All(node => binding.InBinding.IsConvertableTo(node.BindingKey));

                if (!matches)
                    continue;

                return new PipelineFacadeCommand(this, _client.CreateCommand(binding, config, nodes));
            }

            return null;
        }

        /// <summary>
        /// Lazily yields convert commands. For each file output type in the registry, a toolchain
        /// is solved from every node, using that node's configs, for every unique platform. If any
        /// solve fails, the type is skipped; otherwise one command is yielded for each distinct
        /// platform set those toolchains report.
        /// </summary>
        public IEnumerable<PipelineFacadeCommand> GetConversions(MetaNode[] nodes, PipelinePlatforms platform)
        {
            // Reused for every output type and cleared when each type starts; the yields for one
            // type finish before the next type clears the set.
            var platformSets = new HashSet<PipelinePlatforms>();

            foreach (var curOutputType in _metaRegistry.AllOutputTypes)
            {
                if (!curOutputType.IsFile)
                    continue;
                
                platformSets.Clear();
                var isValid = true;
                foreach(var curPlatform in PipelinePlatformsExtensions.UniquePlatforms)
                {
                    foreach(var curNode in nodes)
                    {
                        var curToolchain = _metaRegistry.SolveToolchain(curNode.BindingKey, curOutputType, curPlatform, curNode.Configs);
                        if (!curToolchain.IsValid)
                        {
                            isValid = false;
                            break;
                        }

                        // Example: if every toolchain reports All, the set holds one entry, and
                        // one command shown as Convert To/ plus the extension is yielded. If
                        // toolchains report two different sets, two commands are yielded, each
                        // suffixed with its flags string. With no nodes, nothing is solved and no
                        // command is yielded.
                        platformSets.Add(curToolchain.Platforms);
                    }

                    if (!isValid)
                        break;
                }

                if (!isValid)
                    continue;

                foreach (var curPlatformSet in platformSets)
                {
                    // The declaration is built here instead of being taken from the registry: it
                    // is available on all platforms, looked up as Convert plus the extension and
                    // filtered under Convert.
                    var binding = new BindingDeclaration();
                    binding.Usage = BindingDeclaration.Usages.Command;
                    binding.Platforms = PipelinePlatforms.All;
                    binding.LookupName = "Convert" + curOutputType.FileExtension;
                    binding.FilterName = "Convert";

                    if (curPlatformSet == PipelinePlatforms.All)
                        binding.DisplayName = "Convert To/" + curOutputType.FileExtension;
                    else
                        binding.DisplayName = "Convert To/" + curOutputType.FileExtension + "/" + curPlatformSet.ToFlagsString();

                    var cmd = _convertCommandFactory.Create(curOutputType);

                    // The builder is created for the node set and this platform set, and it
                    // receives the declaration together with a convert command for the output
                    // type.
                    var commandBuilder = _commandBuilderFactory.Create(nodes, curPlatformSet);
                    commandBuilder.SetBindingDeclaration(binding, cmd);

                    yield return new PipelineFacadeCommand(this, commandBuilder);
                }
            }

            yield break;
        }

        /// <summary>
        /// Lazily yields registry commands whose input converts to every node's binding key and
        /// whose platforms overlap, then every conversion from GetConversions. Only
        /// default-selection bindings are included unless includeAll is true.
        /// </summary>
        public IEnumerable<PipelineFacadeCommand> GetCommands(MetaNode[] nodes, PipelinePlatforms platform, bool includeAll = false)
        {
            var bindings = _metaRegistry.FindCommandBinding();

            foreach (var binding in bindings)
            {
                // With an empty nodes array All is true, so every command binding passes this
                // filter, including its platform check.
                var matches = nodes.All(node =>
                    binding.InBinding.IsConvertableTo(node.BindingKey) &&
                    binding.Platforms.HasAnyFlags(platform));

                if (!matches)
                    continue;

                if (includeAll || binding.IsDefaultSelection)
                {
                    yield return new PipelineFacadeCommand(this, _client.CreateCommand(binding, _commandsConfig, nodes));
                }
            }

            foreach (var conversion in GetConversions(nodes, platform))
            {
                yield return conversion;
            }
        }
    }
}
