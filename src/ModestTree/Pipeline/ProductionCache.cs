/*
 * Caches production results keyed by Guid on top of PipelineBaseCache. It adds two secondary
 * indexes under the shared contents lock: one by each item's production key, and one by every
 * output key of items whose usage includes Process. Add, RemoveSingle and Clear update these
 * indexes alongside the base cache, so lookups by production or output key stay in step with it.
 * Items for a node are found by scanning the node's group and testing the key, toolchain bindings,
 * usage and every recorded dependency against their current state. Cleaning selects items with a
 * predicate, removes them, and passes each working path to PipelineUtil.Clean between the
 * BeforeClean and AfterClean events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class ProductionCache : PipelineBaseCache<Guid, ProductionInfo>
    {
        /// <summary>
        /// Raised for an item only when its removal succeeds, on either side of the working-path
        /// clean.
        /// </summary>
        public event Action<ProductionCache.Item> BeforeClean;
        public event Action<ProductionCache.Item> AfterClean;

        /// <summary>
        /// Both indexes are guarded by _contentsLock; _outputs maps an output key to the item that
        /// lists it.
        /// </summary>
        private readonly SortedList<Guid, ProductionCache.Item> _lookup = new SortedList<Guid, ProductionCache.Item>();
        private readonly SortedList<Guid, ProductionCache.Item> _outputs = new SortedList<Guid, ProductionCache.Item>();
        
        public ProductionCache([Inject(Id = "WorkingDirectoryPath")] string workingDirectory, MetaUtil metaUtil)
            : base("production", workingDirectory, metaUtil)
        { }
        
        public override void Clear()
        {
            lock (_contentsLock)
            {
                _lookup.Clear();
                _outputs.Clear();
            }
            base.Clear();
        }
        /// <summary>
        /// An item is valid only when it has a value with a path table and every path in that table
        /// exists as a file under the item's working path, so an empty table passes.
        /// </summary>
        protected override bool Validate(ProductionCache.Item item)
        {
            if (item == null)
            {
                return false;
            }
            var workingPath = item.WorkingPath;

            var info = item.Value;
            if (info == null) return false;

            var pathTable = info.PathTable;
            if (pathTable == null) return false;

            foreach(var pathPair in pathTable)
            {
                if (!File.Exists(Path.Combine(workingPath, pathPair.Value)))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// SortedList.Add throws on an existing key, so a second item with the same production key,
        /// or an output key already indexed, fails here before base.Add runs. Output keys are
        /// indexed only for Process usage.
        /// </summary>
        protected override void Add(ProductionCache.Item item)
        {
            lock (_contentsLock)
            {
                _lookup.Add(item.Value.ProductionKey, item);

                if (item.Value.Usage.HasAnyFlags(BindingDeclaration.Usages.Process))
                    foreach (var outputKey in item.Value.OutputKeys)
                        _outputs.Add(outputKey, item);
            }
            base.Add(item);
        }
        /// <summary>
        /// The indexes are touched only when the base cache actually removed the item. Output keys
        /// are removed whatever the usage, and removing a key that was never added does nothing in
        /// a SortedList.
        /// </summary>
        public override bool RemoveSingle(ProductionCache.Item item)
        {
            if(base.RemoveSingle(item))
            {
                lock (_contentsLock)
                {
                    _lookup.Remove(item.Value.ProductionKey);

                    foreach (var outputKey in item.Value.OutputKeys)
                        _outputs.Remove(outputKey);
                }
                return true;
            }
            return false;
        }
        public ProductionCache.Item Start(MetaNode node)
        {
            return Start(node.AssetKey.Value, node.Name);
        }

        /// <summary>
        /// The callback runs while _contentsLock and the group's lock are both held, taken in that
        /// order, so other threads using these locks wait until it returns.
        /// </summary>
        public void ForEachProduction(Action<ProductionCache.Item> callback)
        {
            lock(_contentsLock)
            {
                foreach(var groupPair in _groups)
                {
                    lock (groupPair.Value.ContentsLock)
                    {
                        foreach (var item in groupPair.Value.Items)
                        {
                            callback(item);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first item in the node's group that passes IsProductionMatch, or null when
        /// GetGroup gives no group or nothing matches.
        /// </summary>
        public ProductionCache.Item FindProductionItem(MetaRegistry registry, MetaNode node, ToolchainInfo toolchain, BindingDeclaration.Usages usage)
        {
            var group = GetGroup(node.AssetKey.Value, false);
            if (group != null)
            {
                lock (group.ContentsLock)
                {
                    foreach (var item in group.Items)
                    {
                        if (IsProductionMatch(item, registry, node.Tree, node, toolchain, usage))
                        {
                            return item;
                        }
                    }
                }
            }
            return null;
        }
        public ProductionCache.Item FindProductionItem(Guid productionKey)
        {
            lock (_contentsLock)
            {
                if (_lookup.TryGetValue(productionKey, out var item))
                {
                    return item;
                }
            }
            return null;
        }

        public ProductionInfo FindProduction(MetaRegistry registry, MetaNode node, ToolchainInfo toolchain, BindingDeclaration.Usages usage)
        {
            return FindProductionItem(registry, node, toolchain, usage)?.Value;
        }
        public ProductionInfo FindProduction(Guid productionKey)
        {
            return FindProductionItem(productionKey)?.Value;
        }


        /// <summary>
        /// The key is looked up in the output index, so this finds the Process item that lists it
        /// as an output.
        /// </summary>
        public ProductionCache.Item FindOutputItem(Guid productionKey)
        {
            lock (_contentsLock)
            {
                if (_outputs.TryGetValue(productionKey, out var item))
                {
                    return item;
                }
            }
            return null;
        }
        public ProductionInfo FindOutput(Guid productionKey)
        {
            return FindOutputItem(productionKey)?.Value;
        }

        /// <summary>
        /// Candidates are gathered into a separate list, so selection finishes before any removal
        /// starts. An item that RemoveSingle reports as already gone is skipped entirely: no events
        /// fire and its path is not cleaned.
        /// </summary>
        private void CleanInternal(Predicate<ProductionCache.Item> filterCallback)
        {
            var removalSet = new List<ProductionCache.Item>();
            EvaluateList(removalSet, filterCallback);
            
            foreach (ProductionCache.Item item in removalSet)
            {
                if (RemoveSingle(item))
                {
                    BeforeClean?.Invoke(item);
                    PipelineUtil.Clean(item.WorkingPath, true);
                    AfterClean?.Invoke(item);
                }
            }
        }
        public void CleanAll()
        {
            CleanInternal((ProductionCache.Item item) => true);
        }
        public void CleanAllExcept(HashSet<ProductionInfo> preserveSet)
        {
            CleanInternal((ProductionCache.Item item) => !preserveSet.Contains(item.Value));
        }
        public void CleanSpecific(HashSet<ProductionInfo> cleanSet)
        {
            CleanInternal((ProductionCache.Item item) => cleanSet.Contains(item.Value));
        }

        /// <summary>
        /// Passes Usages.All so that the usage test does not narrow the match for this node and
        /// toolchain.
        /// </summary>
        public void CleanSpecific(MetaRegistry registry, MetaNode node, ToolchainInfo toolchain)
        {
            CleanInternal((ProductionCache.Item item) => IsProductionMatch(item, registry, node.Tree, node, toolchain, BindingDeclaration.Usages.All));
        }
        /// <summary>
        /// The comparison is strict, so an item last used exactly at the cutoff is kept.
        /// </summary>
        public void CleanByLastAccessDate(DateTime dateCutoff)
        {
            CleanInternal((ProductionCache.Item item) =>
            {
                return item.LastUse < dateCutoff;
            });
        }

        /// <summary>
        /// Three checks come first: the same asset key, identical toolchain bindings including
        /// installed versions, and at least one shared usage flag. Each recorded dependency must
        /// then still resolve for the toolchain's platforms. Its content hash must equal the
        /// recorded one, and its resolved toolchain bindings must equal the recorded ones. Any
        /// failure rejects the item.
        /// </summary>
        public bool IsProductionMatch(ProductionCache.Item item, MetaRegistry registry, MetaTree tree, MetaNode node, ToolchainInfo toolchain, BindingDeclaration.Usages usage)
        {
            if (!(
                item.CacheKey == node.AssetKey &&
                IsToolchainMatch(item.Value.Bindings, toolchain.Bindings, false) &&
                item.Value.Usage.HasAnyFlags(usage)
                ))
            {
                return false;
            }


            foreach (var dep in item.Value.Dependencies)
            {
                if (!dep.Resolve(registry, tree, node, toolchain.Platforms,
                    out var depNode,
                    out var depContent,
                    out var depToolchain))
                {
                    return false;
                }

                if (depContent.Hash != dep.ContentHash)
                {
                    return false;
                }
                // Null bindings on both sides count as equal, as do null and an empty array.
                if (!IsToolchainMatch(depToolchain?.Bindings, dep.Toolchain?.Bindings, false))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Compares position by position, so the same dependencies in a different order do not
        /// match. Null and empty arrays count as equal because both have length 0.
        /// </summary>
        public static bool IsDependencyMatch(
            DependencyInfo[] lhs, DependencyInfo[] rhs)
        {
            if (lhs == rhs)
                return true;

            var lLen = lhs == null ? 0 : lhs.Length;
            var rLen = rhs == null ? 0 : rhs.Length;
            if (lLen != rLen)
                return false;
            
            for (var iter = 0; iter < lLen; ++iter)
            {
                var lhsCur = lhs[iter];
                var rhsCur = rhs[iter];

                if (lhsCur.LookupType != rhsCur.LookupType ||
                    lhsCur.LookupKey != rhsCur.LookupKey ||
                    lhsCur.LookupPath != rhsCur.LookupPath ||
                    lhsCur.ConfigurationType != rhsCur.ConfigurationType ||
                    lhsCur.RequiredResultBinding != rhsCur.RequiredResultBinding ||
                    lhsCur.ProductionKey != rhsCur.ProductionKey ||
                    lhsCur.ContentHash != rhsCur.ContentHash ||
                    !PipelineConfiguration.Comparer.Instance.Equals(lhsCur.Configuration, rhsCur.Configuration) ||
                    !IsToolchainMatch(lhsCur?.Toolchain?.Bindings, rhsCur?.Toolchain?.Bindings, false))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// With acceptPreviousVersion true, the InstalledVersion comparison is skipped, so bindings
        /// that differ only in installed version still match. Every other field and the
        /// configuration must be equal, in the same order.
        /// </summary>
        public static bool IsToolchainMatch(
            BindingDeclaration[] lhs, BindingDeclaration[] rhs, bool acceptPreviousVersion)
        {
            if (lhs == rhs)
                return true;

            var lLen = lhs == null ? 0 : lhs.Length;
            var rLen = rhs == null ? 0 : rhs.Length;
            if (lLen != rLen)
                return false;
            
            for (var iter = 0; iter < lLen; ++iter)
            {
                var lhsCur = lhs[iter];
                var rhsCur = rhs[iter];
                
                if (
                    lhsCur.InstallKey != rhsCur.InstallKey ||
                    (!acceptPreviousVersion && lhsCur.InstalledVersion != rhsCur.InstalledVersion) ||
                    lhsCur.LookupName != rhsCur.LookupName ||
                    lhsCur.InBinding != rhsCur.InBinding ||
                    lhsCur.OutBinding != rhsCur.OutBinding ||
                    lhsCur.Platforms != rhsCur.Platforms
                    )
                {
                    return false;
                }
                if (!PipelineConfiguration.Comparer.Instance.Equals(lhsCur.Configuration, rhsCur.Configuration))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks a single binding pair on the same fields as IsToolchainMatch but never compares
        /// InstalledVersion.
        /// </summary>
        public static bool IsBindingMatch(BindingDeclaration lhsCur, BindingDeclaration rhsCur)
        {
            if (
                lhsCur.InstallKey != rhsCur.InstallKey ||
                lhsCur.LookupName != rhsCur.LookupName ||
                lhsCur.InBinding != rhsCur.InBinding ||
                lhsCur.OutBinding != rhsCur.OutBinding ||
                lhsCur.Platforms != rhsCur.Platforms
                )
            {
                return false;
            }
            if (!PipelineConfiguration.Comparer.Instance.Equals(lhsCur.Configuration, rhsCur.Configuration))
            {
                return false;
            }
            return true;
        }
    }
}
