/*
 * Base for asset managers that hand out typed handles for asset keys and keep each handle attached
 * to a matching loader. Load creates a handle and schedules a pass that resolves each handle's key
 * to a file-system entry. The pass then assigns a content loader for the entry's file type, or a
 * missing-asset loader when nothing resolves. Loaders are shared by handles with the same key and
 * a compatible type, created on demand through the registry, and disposed by UnloadUnused or
 * UnloadAll. Changes to available keys also schedule a pass, and passes are serialized: while one
 * runs, further requests only set a flag. Subclasses supply the file-system lookup and read
 * methods.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using ModestTree;
using ModestTree.Util;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public abstract class AssetManager
        : IAssetManager
    {
        /// <summary>
        /// Maps each known key to whether it is available; subclasses change it through
        /// SetAvailableKey and RemoveAvailableKey, each of which schedules a loader pass.
        /// </summary>
        protected readonly ReactiveDictionary<Guid, bool> _availableKeys
            = new ReactiveDictionary<Guid, bool>();

        [Serializable]
        public class Settings
        {
            public Shader[] Shaders;
        }

        protected AsyncProcessor _asyncProcessor;
        protected AssetLoaderRegistry _registry;
        protected Settings _settings;
        /// <summary>
        /// Live handles; a handle removes itself through the AssetHandleDisposed callback when it
        /// is disposed.
        /// </summary>
        protected readonly List<IAssetHandle> _handles = new List<IAssetHandle>();

        protected readonly List<IAssetLoader> _loaders = new List<IAssetLoader>();

        /// <summary>
        /// Marks which entries of _loaders were created for keys without an entry, so content and
        /// missing-asset loaders for the same key are never confused during lookup.
        /// </summary>
        readonly HashSet<IAssetLoader> _missingLoaders = new HashSet<IAssetLoader>();

        bool _isDisposed;

        /// <summary>
        /// Active means a pass is running; Requested means another sweep over the handles is needed
        /// before the pass may end.
        /// </summary>
        bool _isUpdatingHandlesActive;
        bool _isUpdatingHandlesRequested;

        public abstract FileSystemEntry GetEntry(string projectPath);
        public abstract FileSystemEntry GetEntry(Guid assetKey);

        public abstract Task RefreshFileSystem();

        public abstract Task<FileSystemEntry> ResolveEntry(Guid assetKey);

        public abstract Task<byte[]> ReadBytes(Guid assetKey, CancellationToken cancelToken);
        public abstract Task<string> ReadText(Guid assetKey, CancellationToken cancelToken);
        public abstract Task<string> GetUrl(Guid assetKey, CancellationToken cancelToken);

        /// <summary>
        /// Method injection; it must have run before Load or GetShader, which use these fields.
        /// </summary>
        [Inject]
        public void ConstructAssetManager(AsyncProcessor asyncProcessor, AssetLoaderRegistry registry, Settings settings)
        {
            _asyncProcessor = asyncProcessor;
            _registry = registry;
            _settings = settings;
        }

        public virtual void Dispose()
        {
            Assert.That(!_isDisposed, "asset manager is already disposed");

            _isDisposed = true;
            UnloadAll();
        }

        public IReadOnlyReactiveDictionary<Guid, bool> AvailableKeys
        {
            get { return _availableKeys; }
        }

        public void UnloadAll()
        {
            // Clearing each handle's loader detaches it and resets the handle to loading before
            // any loader is disposed.
            foreach (var handle in _handles)
            {
                handle.Loader = null;
            }

            // Iterates backwards so RemoveAt does not shift loaders that have not been visited
            // yet.
            for (var i = _loaders.Count - 1; i >= 0; --i)
            {
                var loader = _loaders[i];

                // detach the loader from the manager under the assumption
                // that the handle may re-attach a new loader before we can
                // finish the dispose.
                _loaders.RemoveAt(i);
                _missingLoaders.Remove(loader);
                loader.Dispose();
            }
        }

        public void UnloadUnused()
        {
            for (var i = _loaders.Count - 1; i >= 0; --i)
            {
                var loader = _loaders[i];

                // Only loaders with no attached handles are disposed; for example, three loaders
                // with counts 0, 2 and 0 leave only the middle one.
                if (loader.ReferenceCount == 0)
                {
                    _loaders.RemoveAt(i);
                    _missingLoaders.Remove(loader);
                    loader.Dispose();
                }
            }
        }

        public AssetHandle<T> Load<T>(Guid assetKey)
        {
            // The manager's callback is passed so that disposing the handle removes it from
            // _handles.
            var handle = new AssetHandle<T>(assetKey, AssetHandleDisposed);
            _handles.Add(handle);

            // The returned handle is still loading; its loader is assigned later by the
            // asynchronous pass.
            UpdateLoaders();
            return handle;
        }

        void AssetHandleDisposed(IAssetHandle handle)
        {
            _handles.Remove(handle);
            // at this point the handle is already disposed, so we don't
            // bother updating the asset loaders
        }

        /// <summary>
        /// Reuses the first content loader for the entry's key that is compatible with the type.
        /// Otherwise, when createMissing is set, it asks the registry for a loader by file type
        /// alone, then registers and initializes it before returning.
        /// </summary>
        IAssetLoader FindContentLoader(FileSystemEntry entry, Type targetType, bool createMissing)
        {
            foreach (var loader in _loaders)
            {
                if (loader.AssetKey == entry.Key && loader.IsCompatableWith(targetType) && !_missingLoaders.Contains(loader))
                {
                    return loader;
                }
            }

            if (createMissing)
            {
                Log.Info("creating {0} content AssetLoader for key {1}", entry.FileType, entry.Key);
                var loader = _registry.CreateFileLoader(entry.FileType, entry.Key);
                _loaders.Add(loader);
                loader.Initialize();
                return loader;
            }

            return null;
        }

        /// <summary>
        /// Counterpart for keys without an entry: loaders are matched and created by handle type
        /// and recorded in _missingLoaders.
        /// </summary>
        IAssetLoader FindMissingLoader(Guid assetKey, Type targetType, bool createMissing)
        {
            foreach (var loader in _loaders)
            {
                if (loader.AssetKey == assetKey && loader.IsCompatableWith(targetType) && _missingLoaders.Contains(loader))
                {
                    return loader;
                }
            }

            if (createMissing)
            {
                Log.Info("creating {0} missing AssetLoader for key {1}", targetType.FullName, assetKey);
                var loader = _registry.CreateMissingLoader(targetType, assetKey);
                _loaders.Add(loader);
                _missingLoaders.Add(loader);
                loader.Initialize();
                return loader;
            }

            return null;
        }

        /// <summary>
        /// Calls made while a pass is running coalesce into one extra sweep of the running loop
        /// rather than starting a second pass.
        /// </summary>
        protected void UpdateLoaders()
        {
            // mark changes as pending. We don't want to have multiple
            // iterations of this going on at the same time
            if (_isUpdatingHandlesActive)
            {
                _isUpdatingHandlesRequested = true;
                return;
            }

            _isUpdatingHandlesActive = true;
            // Set so the loop's first check enters at least one sweep.
            _isUpdatingHandlesRequested = true;

            // all processes we start after this line must finish before we
            // allow restarting the loop.
            _asyncProcessor.Process(UpdateLoadersTask());
        }

        async Task UpdateLoadersTask()
        {
            try
            {
                while (_isUpdatingHandlesRequested)
                {
                    // Cleared before the sweep, so any UpdateLoaders call during the awaits below
                    // sets it again and forces another full sweep.
                    _isUpdatingHandlesRequested = false;

                    // once a handle has been attached to a loader, the loader level
                    // reference count will be sufficient to control the loader level,
                    // so we switch loaders on the handle level anytime one of the
                    // keys or available keys changes.
                    for (var i = _handles.Count - 1; i >= 0; --i)
                    {
                        // The await below can let handles be disposed and removed, shrinking the
                        // list; for example, with 3 handles, if two are removed while i is 2, then
                        // at i = 1 the count is 1 and the index is skipped.
                        if (i >= _handles.Count)
                        {
                            continue;
                        }

                        var handle = _handles[i];

                        if (handle.IsDisposed)
                        {
                            continue;
                        }

                        // Awaiting yields control, so handles may be disposed or added before this
                        // resumes.
                        var entry = await ResolveEntry(handle.AssetKey);

                        // guard against a race with handle disposal
                        if (handle.IsDisposed)
                        {
                            continue;
                        }

                        // Reassigning the loader a handle already has is a no-op in the handle, so
                        // repeated sweeps keep existing attachments intact.
                        if (entry != null)
                        {
                            handle.Loader = FindContentLoader(entry, handle.HandleType, true);
                        }
                        else
                        {
                            handle.Loader = FindMissingLoader(handle.AssetKey, handle.HandleType, true);
                        }
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception during a sweep does not keep later
                // UpdateLoaders calls queued behind a pass that no longer runs.
                _isUpdatingHandlesActive = false;
            }
        }

        protected void ClearAvailableKeys()
        {
            if (_availableKeys.Count == 0)
            {
                return;
            }

            // ToArray snapshots the keys because removing entries while enumerating the dictionary
            // would invalidate the enumerator.
            foreach (var key in _availableKeys.Keys.ToArray())
            {
                RemoveAvailableKey(key);
            }
        }

        protected void SetAvailableKey(Guid key, bool isAvailable)
        {
            _availableKeys[key] = isAvailable;
            UpdateLoaders();
        }

        protected void RemoveAvailableKey(Guid key)
        {
            _availableKeys.Remove(key);
            UpdateLoaders();
        }

        public Shader GetShader(string shaderName)
        {
            // Linear search by name through the configured shaders; if none matches, it falls back
            // to Shader.Find, which returns null for an unknown name.
            foreach (var shader in _settings.Shaders)
            {
                if (shader.name == shaderName)
                {
                    return shader;
                }
            }

            Log.Warn("Shader '{0}' not included in AssetManager settings. Falling back on Shader.Find.", shaderName);
            return Shader.Find(shaderName);
        }
    }

    public static class AssetManagerExtensions
    {
        public static FileSystemEntry[] GetAllEntries(this IAssetManager assetManager)
        {
            // Uses every key in AvailableKeys regardless of its availability flag, and drops keys
            // that have no entry.
            return assetManager.AvailableKeys.Select(cur => assetManager.GetEntry(cur.Key)).Where(cur => cur != null).ToArray();
        }

        public static bool IsAvailable(this IAssetManager assetManager, Guid assetKey)
        {
            var isAvailable = false;

            // TryGetValue leaves false for unknown keys, so only keys present and flagged true
            // report available.
            assetManager.AvailableKeys.TryGetValue(assetKey, out isAvailable);

            return isAvailable;
        }

        public static MtFileTypes GetContentType(this IAssetManager assetManager, Guid assetKey)
        {
            var entry = assetManager.GetEntry(assetKey);
            // A key without an entry is reported as Binary.
            return entry == null ? MtFileTypes.Binary : entry.FileType;
        }

        public static MtFileTypes GetContentType(this IAssetManager assetManager, string projectPath)
        {
            var entry = assetManager.GetEntry(projectPath);
            return entry == null ? MtFileTypes.Binary : entry.FileType;
        }

        public static Task<byte[]> ReadBytes(this IAssetManager assetManager, Guid assetKey)
        {
            // These overloads pass CancellationToken.None, so the reads cannot be cancelled.
            return assetManager.ReadBytes(assetKey, CancellationToken.None);
        }

        public static Task<string> ReadText(this IAssetManager assetManager, Guid assetKey)
        {
            return assetManager.ReadText(assetKey, CancellationToken.None);
        }

        public static Task<string> GetUrl(this IAssetManager assetManager, Guid assetKey)
        {
            return assetManager.GetUrl(assetKey, CancellationToken.None);
        }
    }
}
