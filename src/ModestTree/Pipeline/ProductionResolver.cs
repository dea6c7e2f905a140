/*
 * Gathers the productions for meta nodes and for everything they reference or depend on. For each
 * node it either runs an export through the pipeline client or looks the production up in the
 * cache, depending on the toolchain and the flags. Productions acts as a work queue read from
 * _queuePosition. Keys lets each production enter that queue only once, which stops reference
 * cycles from recursing forever. Results records each export or cache lookup, including misses.
 * Set the flags, usually through Factory, before calling Include, and call Clear between runs.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public class ProductionResolver
    {
        private readonly PipelineClient _pipelineClient;
        private readonly MetaRegistry _metaRegistry;
        private readonly ProductionCache _productionCache;
        private readonly MetaTree _metaTree;

        /// <summary>
        /// Index in Productions of the next item Complete will expand; items before it have had
        /// their references handled. Only Clear resets it.
        /// </summary>
        private int _queuePosition;

        /// <summary>
        /// Deduplication set for Productions; a production already seen is detected through
        /// ProductionInfo equality and hashing.
        /// </summary>
        public readonly HashSet<ProductionInfo> Keys = new HashSet<ProductionInfo>();
        public readonly List<ProductionInfo> Productions = new List<ProductionInfo>();
        /// <summary>
        /// Entries from the cache path may carry a null Production when nothing was found.
        /// </summary>
        public readonly List<Result> Results = new List<Result>();

        /// <summary>
        /// Process an export operation if this resolver needs it
        /// </summary>
        public bool ProcessToolchains = true;
        /// <summary>
        /// Gates both the primary reference step in Include and the walk over References in
        /// Complete; ExpandDependencies gates only the Dependencies walk.
        /// </summary>
        public bool ExpandReferences = true;
        public bool ExpandDependencies = true;

        public ProductionResolver(PipelineClient pipelineClient, MetaRegistry metaRegistry, ProductionCache productionCache, MetaTree metaTree)
        {
            _pipelineClient = pipelineClient;
            _metaRegistry = metaRegistry;
            _productionCache = productionCache;
            _metaTree = metaTree;
        }

        public void Clear()
        {
            Keys.Clear();
            Productions.Clear();
            Results.Clear();
            _queuePosition = 0;
        }

        public bool Contains(ProductionInfo item)
        {
            return Keys.Contains(item);
        }

        /// <summary>
        /// Runs every node once per platform flag, so two flags and three nodes give six Include
        /// calls, each with a single flag.
        /// </summary>
        public async Task IncludeRange(PipelineLog log, CancellationToken cancel, IEnumerable<MetaNode> nodes, PipelinePlatforms platform)
        {
            foreach (var cur in platform.GetFlags())
                foreach (MetaNode node in nodes)
                    await Include(log, cancel, node, cur);
        }

        public async Task Include(PipelineLog log, CancellationToken cancel, MetaNode node, PipelinePlatforms platform)
        {
            var toolchain = node.GetDefaultToolchain(platform);
            ProductionInfo production;

            // An invalid toolchain or disabled processing falls back to the cache. A cache miss is
            // still recorded in Results but ends the call, while an exported production is queued
            // without a null check.
            if (toolchain.IsValid && ProcessToolchains)
            {
                production = await _pipelineClient.ProcessExport(log, cancel, node, toolchain);
                Results.Add(new Result(node, toolchain, production));
            }
            else
            {
                production = _productionCache.FindProduction(_metaRegistry, node, toolchain, 
                    BindingDeclaration.Usages.Process);
                Results.Add(new Result(node, toolchain, production));

                if (production == null)
                    return;
            }

            // A duplicate is not queued again, but Complete still runs to drain anything pending.
            QueueProduction(production);

            // Export any references and complete the queue
            await Complete(log, cancel);

            // Expand the primary reference
            if (toolchain.IsImportToolchain && ExpandReferences)
            {
                // Imports the node itself before its primary reference is included.
                if (ProcessToolchains)
                    await _pipelineClient.ProcessImport(log, cancel, node, toolchain);

                // Import any references
                if (node.ReferenceKey.HasValue)
                {
                    // The reference is searched from the node's own tree root, not _metaTree. The
                    // Assert fails if it is absent, and the recursion keeps the same platform.
                    Guid referenceKey = node.ReferenceKey.Value;
                    MetaNode referenceNode = node.Tree.RootNode.FindAll(referenceKey);
                    Assert.That(referenceNode != null, 
                        "primary reference {0} for {1} not found", referenceKey, node);
                    await Include(log, cancel, referenceNode, platform);
                }
            }
        }

        /// <summary>
        /// Handles one reference or dependency of a queued production. It returns silently if
        /// Resolve fails, and Unprocessed references resolve but are never exported or queued.
        /// </summary>
        public async Task Include(PipelineLog log, CancellationToken cancel, 
            MetaNode node, DependencyInfo curReference, PipelinePlatforms platform)
        {
            MetaNode referencedNode;
            ToolchainInfo referencedToolchain;
            ContentProvider referencedProvider;

            if (!curReference.Resolve(_metaRegistry, _metaTree, node, platform, 
                out referencedNode, out referencedProvider, out referencedToolchain))
                return;

            if (curReference.ConfigurationType != DependencyInfo.ConfigurationTypes.Unprocessed)
            {
                ProductionInfo referenceProduction;

                if (ProcessToolchains)
                {
                    referenceProduction = await _pipelineClient.ProcessExport(log, cancel, referencedNode, referencedToolchain);
                    Results.Add(new Result(referencedNode, referencedToolchain, referenceProduction));
                }
                else
                {
                    referenceProduction = _productionCache.FindProduction(
                        _metaRegistry, referencedNode, referencedToolchain, BindingDeclaration.Usages.Process);
                    Results.Add(new Result(referencedNode, referencedToolchain, referenceProduction));

                    if (referenceProduction == null)
                        return;
                }

                QueueProduction(referenceProduction);
                // Re-enters Complete; because _queuePosition is shared, the nested call drains the
                // rest of the queue and the outer loop then finds nothing left.
                await Complete(log, cancel);
            }
        }

        /// <summary>
        /// Returns true only when the production was not queued before.
        /// </summary>
        private bool QueueProduction(ProductionInfo item)
        {
            // NOTE: Keys is an efficient way to check for backreferences in the reference tree
            if (Keys.Add(item))
            {
                Productions.Add(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Complete the task queue by processing (exporting) pending tasks in the queue
        /// </summary>
        private async Task Complete(PipelineLog log, CancellationToken cancel)
        {
            while (_queuePosition < Productions.Count)
            {
                // The position advances before any await, so nested Complete calls never expand
                // this item a second time.
                ProductionInfo outputProduction = Productions[_queuePosition++];
                // Looked up in _metaTree by AssetKey and passed to Include as the context for
                // resolving the references.
                MetaNode sourceNode = _metaTree.RootNode.FindAll(outputProduction.AssetKey);

                if (ExpandReferences)
                    foreach (var curReference in outputProduction.References)
                        await Include(log, cancel, sourceNode, curReference, outputProduction.Platforms);

                if (ExpandDependencies)
                    foreach (var curReference in outputProduction.Dependencies)
                        await Include(log, cancel, sourceNode, curReference, outputProduction.Platforms);
            }
        }

        public class Factory : Zenject.PlaceholderFactory<ProductionResolver>
        {
            /// <summary>
            /// The flags default to true on a new instance; this overload overwrites all three
            /// right after creation.
            /// </summary>
            public ProductionResolver Create(bool processToolchains, bool expandReferences, bool expandDependencies)
            {
                var instance = Create();
                instance.ProcessToolchains = processToolchains;
                instance.ExpandReferences = expandReferences;
                instance.ExpandDependencies = expandDependencies;
                return instance;
            }
        }

        /// <summary>
        /// One export or cache lookup: the node, the toolchain used, and the production found,
        /// possibly null.
        /// </summary>
        public struct Result
        {
            public readonly MetaNode Node;
            public readonly ToolchainInfo Toolchain;
            public readonly ProductionInfo Production;
            public Result(MetaNode node, ToolchainInfo toolchain, ProductionInfo production)
            {
                Node = node;
                Toolchain = toolchain;
                Production = production;
            }
        }
    }

}
