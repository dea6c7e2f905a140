using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    // This class is responsible for scanning the MetaTree for events.
    // This is kept as a separate class from MetaTree such that write operations are not slowed down by event checking code.
    // This also keeps MetaTree thread safe.
    public class MetaTracker : IDisposable
    {
        private readonly MetaTree _metaTree;
        private readonly ProductionCache _productionCache;

        public delegate void NodeEventHandler(MetaNode node);

        public delegate void ProductionEventHandler(ProductionInfo production);

        public delegate void DeserializeFailedEventHandler(DeserializeEventArgs metaReadResults);

        public event Action NodesChanged;
        public event NodeEventHandler NodeAdded;
        public event NodeEventHandler NodeRemoved;
        public event NodeEventHandler NodeChanged;

        public event NodeEventHandler NodeContentChanged;
        public event NodeEventHandler NodeBindingsChanged;
        public event Action ProductionsModified;
        public event ProductionEventHandler ProductionAdded;
        public event ProductionEventHandler ProductionRemoved;

        public event DeserializeFailedEventHandler DeserializeFailed;

        // Old scan hash = _nodes in previous scan
        Dictionary<MetaNode, MetaNode.BindingState> _oldScanHash = new Dictionary<MetaNode, MetaNode.BindingState>();
        /// <summary>
        /// Holds the binding state of each node captured in the current scan. The old and new pairs
        /// swap on each scan so their allocations are reused.
        /// </summary>
        Dictionary<MetaNode, MetaNode.BindingState> _newScanHash = new Dictionary<MetaNode, MetaNode.BindingState>();
        List<MetaNode> _oldScanList = new List<MetaNode>();
        List<MetaNode> _newScanList = new List<MetaNode>();
        private bool _removeProductionsBeforeClean;
        private bool _isUpdating;

        // lock so that only a single "session" uses this object at a time.
        // a "session" consists of a pair of Scan and Invoke calls.
        readonly object _lock = new object();

        // contains all non-duplicated productions. we need this because there may
        // be multiple prod links which do not depend on one another but produce
        // the same assets. In this case, we want 2 links, and one would prevent
        // the other from running, since they would produce the same parent
        // asset. To prevent this, we use a set of all the productions seen,
        // plus the original meta node where it is defined. A file could share the
        // same key, but use different parameters. This allows us to still link
        // them.
        //
        // Note: we don't use a ProductionPath for this, since the production path
        // includes all the ancestors, and in the above example, the ancestors are
        // different.
        HashSet<ProductionInfo> _oldProductionHash = new HashSet<ProductionInfo>();
        /// <summary>
        /// Membership uses ProductionInfo's own equality. The paired lists keep the order the
        /// production cache yielded, and that order drives event order.
        /// </summary>
        HashSet<ProductionInfo> _newProductionHash = new HashSet<ProductionInfo>();
        List<ProductionInfo> _oldProductionList = new List<ProductionInfo>();
        List<ProductionInfo> _newProductionList = new List<ProductionInfo>();

        /// <summary>
        /// The BeforeClean subscription exists only when removeProductionsBeforeClean is set, and
        /// Dispose reads the same flag to undo it.
        /// </summary>
        public MetaTracker(
            MetaTree metaTree,
            ProductionCache productionCache,
            bool removeProductionsBeforeClean)
        {
            _metaTree = metaTree;
            _productionCache = productionCache;

            _removeProductionsBeforeClean = removeProductionsBeforeClean;

            if (_removeProductionsBeforeClean)
            {
                _productionCache.BeforeClean += ProductionCache_BeforeClean;
            }
        }

        public void Dispose()
        {
            if (_removeProductionsBeforeClean)
            {
                _productionCache.BeforeClean -= ProductionCache_BeforeClean;
            }
        }

        // This method is thread safe
        public void ScanForEvents(HashSet<MetaNode> modifiedMetas, DeserializeEventArgs metaReadResults)
        {
            lock (_lock)
            {
                try
                {
                    // Guards against re-entry. C# lock is reentrant, so an event handler that
                    // calls ScanForEvents on the same thread would otherwise get past the lock.
                    Assert.That(!_isUpdating);
                    _isUpdating = true;

                    bool metaTreeChanged;

                    // Both snapshots are taken before any event fires, so handlers see the
                    // difference between two complete scans. The metaTreeChanged result from the
                    // node scan is what decides ProductionsModified.
                    UpdateScan(out metaTreeChanged);

                    UpdateProductions();

                    InvokeScanEvents(modifiedMetas);
                    InvokeProductionEvents(metaTreeChanged);
                    InvokeFailureEvents(metaReadResults);

                    // The old collections are only needed for the diff. Emptying them drops
                    // references to removed nodes and productions until the next scan swaps them
                    // back in as the new set.
                    ClearOldScan();
                    ClearOldProductions();
                }
                finally
                {
                    // Reset in finally so that an exception during a scan does not leave every
                    // later call failing the assert.
                    _isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Reports the removal right away and drops the production from the current set. The next
        /// scan then swaps this set in as the old one, so the same production is not reported as
        /// removed a second time. Productions not in the current set raise nothing.
        /// </summary>
        void ProductionCache_BeforeClean(PipelineBaseCache<Guid, ProductionInfo>.Item item)
        {
            lock(_lock)
            {
                if (_newProductionHash.Remove(item.Value))
                {
                    _newProductionList.Remove(item.Value);
                    try
                    {
                        if (ProductionRemoved != null)
                        {
                            ProductionRemoved(item.Value);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException("error while invoking ProductionRemoved", e);
                    }
                }
            }
        }

        void UpdateProductions()
        {
            // Save lists/hashes from last scan
            {
                // Swap rather than allocate. The previous new list becomes old, and the previous
                // old list, already emptied by ClearOldProductions, is refilled.
                List<ProductionInfo> tmpList = _oldProductionList;
                _oldProductionList = _newProductionList;
                _newProductionList = tmpList;
            }

            {
                HashSet<ProductionInfo> tmpHash = _oldProductionHash;
                _oldProductionHash = _newProductionHash;
                _newProductionHash = tmpHash;
            }
            _newProductionList.Clear();
            _newProductionHash.Clear();

            _productionCache.ForEachProduction(
                cur =>
                {
                    _newProductionList.Add(cur.Value);
                    _newProductionHash.Add(cur.Value);
                });
        }

        /// <summary>
        /// Removals are reported before additions. A handler exception is logged and the remaining
        /// productions are still reported.
        /// </summary>
        void InvokeProductionEvents(bool metaTreeChanged)
        {
            bool anyProductionsChanged = false;

            // NOTE: Iterating this way ensures productions are created in a stable manner
            // (ie. sorted by the order they were created in from the top of the MetaTree)
            // This is important to make guid generation consistent / not change randomly per session
            foreach (ProductionInfo production in _oldProductionList)
            {
                if (!_newProductionHash.Contains(production))
                {
                    anyProductionsChanged = true;

                    try
                    {
                        if (ProductionRemoved != null)
                        {
                            ProductionRemoved(production);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException("error while invoking ProductionRemoved", e);
                    }
                }
            }

            foreach (var production in _newProductionList)
            {
                if (!_oldProductionHash.Contains(production))
                {
                    anyProductionsChanged = true;

                    try
                    {
                        if (ProductionAdded != null)
                        {
                            ProductionAdded(production);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException("error while invoking ProductionAdded", e);
                    }
                }
            }

            // any additions, changes, or removals of nodes that depend on productions
            // constitute a change in the productions -- however, a strict comparison
            // of individual productions are still made above to differentiate
            // additions and removals

            if (metaTreeChanged || anyProductionsChanged)
            {
                try
                {
                    if (ProductionsModified != null)
                    {
                        ProductionsModified();
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorException("error while invoking MetaTreeModified", e);
                }
            }
        }

        void InvokeFailureEvents(DeserializeEventArgs args)
        {
            // args is dereferenced unconditionally, so unlike modifiedMetas it must not be null.
            if (args.IsFailure)
            {
                Log.Warn("Failed to deserialize {0} files with version '{1}' (expected '{2}')".Fmt(args.Failures.Count, args.MetaFileVersion, args.SerializerVersion));

                if (DeserializeFailed != null)
                {
                    DeserializeFailed(args);
                }
            }
        }

        void ClearOldProductions()
        {
            _oldProductionList.Clear();
            _oldProductionHash.Clear();
        }

        void UpdateScan(out bool metaTreeChanged)
        {
            // Save lists/hashes from last scan
            {
                List<MetaNode> tmpList = _oldScanList;
                _oldScanList = _newScanList;
                _newScanList = tmpList;
            }

            {
                Dictionary<MetaNode, MetaNode.BindingState> tmpHash = _oldScanHash;
                _oldScanHash = _newScanHash;
                _newScanHash = tmpHash;
            }

            _newScanList.Clear();
            _newScanHash.Clear();

            foreach (var node in _metaTree.RootNode.AllDescendants)
            {
                _newScanList.Add(node);
                // Each node must appear only once in AllDescendants, because Dictionary.Add throws
                // on a duplicate key.
                _newScanHash.Add(node, node.GetBindingState());
            }

            // SequenceEqual compares node/state pairs in enumeration order. The same nodes in a
            // different order, or any state that doesn't compare equal, count as a change. On the
            // first scan the old set is empty, so any non-empty tree reports a change.
            metaTreeChanged = !_newScanHash.SequenceEqual(_oldScanHash);
        }

        /// <summary>
        /// modifiedMetas may be null. When given, it receives the primary content node of each
        /// added, removed or binding-changed node; a content-only change adds nothing.
        /// </summary>
        void InvokeScanEvents(HashSet<MetaNode> modifiedMetas)
        {
            bool anyMetasChanged = false;

            // When a node is moved, currently we detect it via a separate NodeRemoved and NodeAdded event
            // It's possible that most of the time the hierarchy update code is fine but it would be nice
            // to detect node moves so we can stop things that were previously under it, and then restart
            // them in a new context
            // Changes in hierarchy imply changes in context stack so the restart would probably be better
            // in any case there are edge cases that are sometimes broken
            //
            // Also, for now NodeRemoved and NodeAdded don't get fired during a drag because the MetaTree is iterating in a seperate
            // thread AND the nodes don't exist there in their "dragged" state.  However it's possible to refactor the code to make
            // this work I think

            for (int i = _oldScanList.Count - 1; i >= 0; i--)
            {
                // Removed nodes are found by walking the previous scan backwards. They are
                // therefore reported in reverse scan order, and all removals fire before any
                // addition or change.
                var node = _oldScanList[i];

                if (!_newScanHash.ContainsKey(node))
                {
                    // Removed meta
                    anyMetasChanged = true;

                    try
                    {
                        // A removed node that is itself primary content is not recorded. The
                        // lookup sits inside the try, so if it throws, NodeRemoved is skipped for
                        // that node and the loop continues.
                        if (!node.IsPrimaryContent)
                        {
                            modifiedMetas?.Add(node.FindPrimaryContentNode());
                        }

                        if (NodeRemoved != null)
                        {
                            NodeRemoved(node);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException("error while invoking NodeRemoved", e);
                    }
                }
            }

            foreach (var node in _newScanList)
            {
                MetaNode.BindingState oldBindingState;
                bool existsInOld = _oldScanHash.TryGetValue(node, out oldBindingState);

                MetaNode.BindingState newBindingState;
                // Every node in _newScanList was added to _newScanHash in the same loop, so
                // existsInNew holds here and the else branch means the node is new.
                bool existsInNew = _newScanHash.TryGetValue(node, out newBindingState);

                if (existsInOld && existsInNew)
                {
                    bool bindingChanged = MetaNode.CheckBindingsChanged(oldBindingState, newBindingState);
                    bool pathChanged = MetaNode.CheckContentChanged(oldBindingState, newBindingState);

                    if (bindingChanged)
                    {
                        if (modifiedMetas != null)
                        {
                            MetaNode primaryNode = node.FindPrimaryContentNode();
                            modifiedMetas.Add(primaryNode);
                        }

                        try
                        {
                            if (NodeBindingsChanged != null)
                            {
                                NodeBindingsChanged(node);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.ErrorException("error while invoking NodeBindingsModified", e);
                        }
                    }

                    if (pathChanged)
                    {
                        try
                        {
                            if (NodeContentChanged != null)
                            {
                                NodeContentChanged(node);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.ErrorException("error while invoking NodeContentModified", e);
                        }
                    }

                    // A node with both kinds of change raises NodeBindingsChanged, then
                    // NodeContentChanged, then a single NodeChanged.
                    if (bindingChanged || pathChanged)
                    {
                        anyMetasChanged = true;

                        try
                        {
                            if (NodeChanged != null)
                            {
                                NodeChanged(node);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.ErrorException("error while invoking NodeModified", e);
                        }
                    }
                }
                else if (existsInNew)
                {
                    // Added meta
                    anyMetasChanged = true;

                    if (modifiedMetas != null)
                    {
                        MetaNode primaryNode = node.FindPrimaryContentNode();
                        modifiedMetas.Add(primaryNode);
                    }

                    try
                    {
                        if (NodeAdded != null)
                        {
                            NodeAdded(node);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException("error while invoking NodeAdded", e);
                    }
                }
            }

            // NodesChanged fires once per scan, after all per-node events, and only if some node
            // was added, removed or changed.
            if (anyMetasChanged)
            {
                try
                {
                    if (NodesChanged != null)
                    {
                        NodesChanged();
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorException("error while invoking MetaTreeModified", e);
                }
            }
        }

        void ClearOldScan()
        {
            _oldScanList.Clear();
            _oldScanHash.Clear();
        }
    }
}
