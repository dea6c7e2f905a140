/*
 * Tracks a set of requested assemblies, given as asset-manager entry keys or as source names, and
 * keeps asset handles loaded for them and for every assembly they reference, directly or through
 * other assemblies. Adding or removing a request, an asset-manager entry being added or removed,
 * and a handle's loading state or exception stream firing all go through
 * OnLoadedAssembliesChanged. That method marks loading and reruns UpdateCurrentAssemblies until no
 * further change is raised during a pass. When a pass finds every reachable handle finished,
 * unreachable handles are disposed, loading is cleared and subscribers and the invalidate callback
 * are notified. CreateRuntime waits for loading to clear before building a runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using UniRx;

namespace ModestTree.Teak.Engine
{
    public class TeakAssemblyLoader : IDisposable
    {
        /// <summary>
        /// Requests by key and by name are kept apart; both lists are deduplicated by the Contains
        /// checks in AddAssembly.
        /// </summary>
        readonly List<EntryKey> _requestedKeys = new List<EntryKey>();
        readonly List<string> _requestedNames = new List<string>();
        readonly AsyncProcessor _asyncProcessor;
        readonly IAssetManager _assetManager;
        /// <summary>
        /// Scratch state for the breadth-first walk, reset each pass; after a pass _refHash holds
        /// every key reached, which is what decides which handles survive pruning.
        /// </summary>
        readonly HashSet<EntryKey> _refHash = new HashSet<EntryKey>();
        readonly Queue<EntryKey> _refQueue = new Queue<EntryKey>();
        /// <summary>
        /// Handles owned by this loader: created in RequireLoader and disposed in RemoveLoader or
        /// Dispose.
        /// </summary>
        readonly Dictionary<EntryKey, AssetHandle<TeakAssembly>> _assetHandles = new Dictionary<EntryKey, AssetHandle<TeakAssembly>>();
        /// <summary>
        /// Assemblies whose handles finished without error in the latest pass; while loading this
        /// can be a partial set.
        /// </summary>
        readonly HashSet<TeakAssembly> _currentAssemblies = new HashSet<TeakAssembly>();
        readonly Subject _newRuntimeAvailableStream = new Subject();

        readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// _isUpdating guards against re-entry, and _isUpdateRequired records changes raised during
        /// a pass so the loop in OnLoadedAssembliesChanged runs again.
        /// </summary>
        bool _isUpdating;
        bool _isUpdateRequired;
        /// <summary>
        /// True from the first change until a pass finds every reachable handle finished.
        /// </summary>
        bool _isLoading;
        Action _invalidateRuntimeCallback;
        Func<Task<TeakRuntime>> _getRuntimeCallback;

        public TeakAssemblyLoader(AsyncProcessor asyncProcessor, IAssetManager assetManager)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;

            _assetManager.OnAddedAvailableEntryStream.Subscribe(OnAddedAvailableEntry)
                .AddTo(_subscriptions);

            _assetManager.OnRemovedAvailableEntryStream.Subscribe(OnRemovedAvailableEntry)
                .AddTo(_subscriptions);
        }

        public void Dispose()
        {
            _subscriptions.Dispose();

            foreach (var handle in _assetHandles.Values)
            {
                handle.Dispose();
            }
        }

        public Action InvalidateRuntimeCallback
        {
            get
            {
                return _invalidateRuntimeCallback;
            }
            set
            {
                _invalidateRuntimeCallback = value;
            }
        }

        public Func<Task<TeakRuntime>> CreateRuntimeCallback
        {
            get
            {
                return _getRuntimeCallback;
            }
            set
            {
                _getRuntimeCallback = value;
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
        }

        public TeakAssembly[] LoadedAssemblies
        {
            get
            {
                return _currentAssemblies.ToArray();
            }
        }

        public IObservableRx<Unit> OnNewRuntimeAvailableStream
        {
            get
            {
                return _newRuntimeAvailableStream;
            }
        }

        public bool HasErrors
        {
            get
            {
                // Any exception counts here, cancellation included, so WasCanceled being true
                // implies HasErrors is true.
                return _assetHandles.Values.Any(handle => handle.LoadException != null);
            }
        }

        public bool WasCanceled
        {
            get
            {
                return _assetHandles.Values.Any(handle => handle.LoadException is OperationCanceledException);
            }
        }

        /// <summary>
        /// Handles are not disposed here; the next pass that finds everything ready prunes those no
        /// longer reachable.
        /// </summary>
        public void ClearAssemblies()
        {
            _requestedKeys.Clear();
            _requestedNames.Clear();

            OnLoadedAssembliesChanged();
        }

        public void AddAssembliesFromAssetManager()
        {
            foreach (var entry in _assetManager.AvailableEntries)
            {
                if (entry.IsListable && entry.FileType == MtFileTypes.Assembly)
                {
                    AddAssembly(entry.Key);
                }
            }
        }

        public void AddAssembliesFromManifest(FileManifest manifest)
        {
            foreach (var entry in manifest.Files)
            {
                if (entry.IsListable && entry.FileType == MtFileTypes.Assembly)
                {
                    AddAssembly(entry.Key);
                }
            }
        }

        void OnAddedAvailableEntry(FileManifestEntry entry)
        {
            if (entry.FileType == MtFileTypes.Assembly && entry.IsListable)
            {
                AddAssembly(entry.Key);
            }
        }

        void OnRemovedAvailableEntry(FileManifestEntry entry)
        {
            if (entry.FileType == MtFileTypes.Assembly && entry.IsListable)
            {
                RemoveAssembly(entry.Key);
            }
        }

        /// <summary>
        /// Names are resolved against the asset manager on every pass, so a name whose entry is not
        /// yet available is retried on each pass and logs an error until it appears.
        /// </summary>
        public void AddAssembly(string assemblyName)
        {
            if (!_requestedNames.Contains(assemblyName))
            {
                _requestedNames.Add(assemblyName);

                OnLoadedAssembliesChanged();
            }
        }

        public void RemoveAssembly(string assemblyName)
        {
            if (_requestedNames.Remove(assemblyName))
            {
                OnLoadedAssembliesChanged();
            }
        }

        public void AddAssembly(EntryKey assetKey)
        {
            if (!_requestedKeys.Contains(assetKey))
            {
                _requestedKeys.Add(assetKey);

                OnLoadedAssembliesChanged();
            }
        }

        public void RemoveAssembly(EntryKey assetKey)
        {
            if (_requestedKeys.Remove(assetKey))
            {
                OnLoadedAssembliesChanged();
            }
        }

        /// <summary>
        /// Creating a handle raises a change; when called from UpdateCurrentAssemblies the update
        /// guard is already set, so this only schedules another pass. The two subscriptions rerun
        /// the update whenever the handle's loading state or exception changes.
        /// </summary>
        AssetHandle<TeakAssembly> RequireLoader(EntryKey key)
        {
            AssetHandle<TeakAssembly> loader;

            if (!_assetHandles.TryGetValue(key, out loader))
            {
                loader = _assetManager.Load<TeakAssembly>(key);
                _assetHandles.Add(key, loader);

                loader.IsLoadingStream
                    .Subscribe(_ => OnLoadedAssembliesChanged())
                    .AddTo(loader);

                loader.LoadExceptionStream
                    .Subscribe(_ => OnLoadedAssembliesChanged())
                    .AddTo(loader);

                OnLoadedAssembliesChanged();

                return loader;
            }

            return loader;
        }

        void RemoveLoader(EntryKey key)
        {
            AssetHandle<TeakAssembly> loader;

            if (_assetHandles.TryGetValue(key, out loader))
            {
                loader.Dispose();
                _assetHandles.Remove(key);

                OnLoadedAssembliesChanged();
            }
        }

        /// <summary>
        /// Walks requested keys and names breadth-first through ReferencedAssemblyNames, loading
        /// each key once. For example, with A requested, A referencing B and B referencing A,
        /// _refHash stops A being queued a second time, so A and B are each visited once. Returns
        /// false while any reached handle is still loading.
        /// </summary>
        bool UpdateCurrentAssemblies()
        {
            var isReady = true;
            var hasErrors = false;

            _currentAssemblies.Clear();
            _refHash.Clear();
            _refQueue.Clear();

            foreach (var requestedKey in _requestedKeys)
            {
                if (_refHash.Add(requestedKey))
                {
                    _refQueue.Enqueue(requestedKey);
                }
            }

            foreach (var requestedName in _requestedNames)
            {
                // SingleOrDefault throws if more than one listable assembly entry matches the
                // name.
                var requestedKey = _assetManager.FindEntriesBySource(requestedName, true)
                    .Where(cur => cur.IsListable && cur.FileType == MtFileTypes.Assembly)
                    .SingleOrDefault();

                if (requestedKey != null)
                {
                    if (_refHash.Add(requestedKey.Key))
                    {
                        _refQueue.Enqueue(requestedKey.Key);
                    }
                }
                else
                {
                    Log.Error("assembly named \"" + requestedName + "\" not found");
                }
            }

            while (_refQueue.Count > 0)
            {
                var key = _refQueue.Dequeue();

                var loader = RequireLoader(key);

                // Its references are unknown until it loads, so the walk stops at this key and the
                // pass is not ready.
                if (loader.IsLoading)
                {
                    isReady = false;
                    continue;
                }

                // Failed keys stay in _refHash, so their handles are kept rather than pruned, and
                // HasErrors keeps reporting them.
                if (loader.LoadException != null)
                {
                    Log.ErrorException(string.Format("Failed to load teak assembly {0}", loader.AssetKey), loader.LoadException);
                    hasErrors = true;
                    continue;
                }

                if (loader.LoadContent == null)
                {
                    Log.Error(string.Format("Failed to load teak assembly {0}", loader.AssetKey));
                    hasErrors = true;
                    continue;
                }

                var assembly = loader.LoadContent;
                _currentAssemblies.Add(assembly);

                foreach (var referencedAssemblyName in assembly.ReferencedAssemblyNames)
                {
                    var referencedKey = _assetManager.FindEntriesBySource(referencedAssemblyName, true)
                        .Where(cur => cur.IsListable && cur.FileType == MtFileTypes.Assembly)
                        .SingleOrDefault();

                    if (referencedKey != null)
                    {
                        if (_refHash.Add(referencedKey.Key))
                        {
                            _refQueue.Enqueue(referencedKey.Key);
                        }
                    }
                    else
                    {
                        Log.Error("assembly named \"" + referencedAssemblyName + "\" not found");
                    }
                }
            }

            // Pruning waits for a ready pass because references of still-loading assemblies are
            // unknown, and pruning earlier could dispose handles that are still needed.
            if (isReady)
            {
                foreach (var key in _assetHandles.Keys.ToArray())
                {
                    if (!_refHash.Contains(key))
                    {
                        RemoveLoader(key);
                    }
                }

                if (hasErrors)
                {
                    Log.Error("there where errors loading some assemblies");
                }
            }

            return isReady;
        }

        void OnLoadedAssembliesChanged()
        {
            // Set before the re-entry check so that a call made during a pass makes the running
            // loop do another pass.
            _isUpdateRequired = true;

            if (!_isLoading)
            {
                _isLoading = true;

                // First notification at the start of loading, so consumers see IsLoading as true
                // and can drop any runtime built from the old set.
                _newRuntimeAvailableStream.OnNext();

                if (_invalidateRuntimeCallback != null)
                {
                    _invalidateRuntimeCallback();
                }
            }

            if (!_isUpdating)
            {
                bool isReady = false;

                _isUpdating = true;

                try
                {
                    // A pass that creates a new handle raises a nested change, which only sets
                    // _isUpdateRequired, so the loop repeats until a pass creates nothing new.
                    // Handles finishing later call back in from their own streams and start a
                    // fresh loop.
                    while (_isUpdateRequired)
                    {
                        _isUpdateRequired = false;
                        isReady = UpdateCurrentAssemblies();
                    }
                }
                finally
                {
                    _isUpdating = false;
                }

                // Only the result of the final pass counts; if handles are still loading,
                // _isLoading stays set until a later change finds them finished.
                if (isReady)
                {
                    _isLoading = false;

                    _newRuntimeAvailableStream.OnNext();

                    if (_invalidateRuntimeCallback != null)
                    {
                        _invalidateRuntimeCallback();
                    }
                }
            }
        }

        /// <summary>
        /// Built straight from the current set without waiting, so assemblies still loading are
        /// missing from it.
        /// </summary>
        public TeakRuntime CreatePartialRuntime()
        {
            return new TeakRuntime(_currentAssemblies.ToArray());
        }

        public async Task<TeakRuntime> CreateRuntime()
        {
            // The condition given to the processor becomes true once a ready pass clears
            // _isLoading.
            await _asyncProcessor.ProcessAsync(() => !_isLoading);

            if (_getRuntimeCallback != null)
            {
                // When a callback is set it replaces the default construction from the current
                // assemblies.
                return await _getRuntimeCallback();
            }
            else
            {
                return new TeakRuntime(_currentAssemblies.ToArray());
            }
        }
    }
}
