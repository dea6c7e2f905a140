/*
 * Keeps the registry of manifest sources and entries that an asset provider currently knows about,
 * and announces each addition and removal through Rx subjects that other code subscribes to via
 * the read-only observable properties. Subclasses change the registry through the protected
 * Add/Remove methods, and each of those updates three structures together: the shared key set, the
 * ordered list and the Guid lookup dictionary. Lookups go through the dictionaries by key, or scan
 * the lists by project path, source or file type. The installer binds the Resources-based provider
 * as one cached instance, reachable both as itself and as AssetProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ResourcesAssetProviderInstaller
        : Zenject.Installer<ResourcesAssetProviderInstaller>
    {
        /// <summary>
        /// Both bindings share one ResourcesAssetProvider: FromResolve sends AssetProvider requests
        /// to the cached instance instead of creating a second one, and the disposal order of -10
        /// ranks it against the container's other disposables.
        /// </summary>
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ResourcesAssetProvider>().AsCached();
            Container.Bind<AssetProvider>().To<ResourcesAssetProvider>().FromResolve();
            Container.BindDisposableExecutionOrder<ResourcesAssetProvider>(-10);
        }
    }
    public abstract partial class AssetProvider : IDisposable
    {
        /// <summary>
        /// Holds source keys and entry keys in one set, so a Guid registered as a source can't also
        /// be registered as an entry, and the reverse; ContainsKey answers for both kinds.
        /// </summary>
        protected readonly HashSet<Guid> _availableKeys = new HashSet<Guid>();

        protected readonly Subject<FileManifestSource> _onAvailableSourceAdded = new Subject<FileManifestSource>();
        protected readonly Subject<FileManifestSource> _onAvailableSourceRemoved = new Subject<FileManifestSource>();
        protected readonly List<FileManifestSource> _availableSources = new List<FileManifestSource>();
        protected readonly Dictionary<Guid, FileManifestSource> _availableSourcesKeyLookup = new Dictionary<Guid, FileManifestSource>();

        protected readonly Subject<IEnumerable<FileManifestEntry>> _onAvailableEntriesAdded = new Subject<IEnumerable<FileManifestEntry>>();
        protected readonly Subject<FileManifestEntry> _onAvailableEntryRemoved = new Subject<FileManifestEntry>();
        protected readonly List<FileManifestEntry> _availableEntries = new List<FileManifestEntry>();
        protected readonly Dictionary<Guid, FileManifestEntry> _availableEntriesKeyLookup = new Dictionary<Guid, FileManifestEntry>();

        protected readonly List<AssetRequest> _missing = new List<AssetRequest>();
        protected readonly List<AssetRequest> _content = new List<AssetRequest>();

        protected readonly Queue<IAssetHandle> _disposeQueue = new Queue<IAssetHandle>();
        protected readonly Queue<IAssetHandle> _updateQueue = new Queue<IAssetHandle>();

        protected AssetLoaderRegistry _registry;
        protected AsyncProcessor _asyncProcessor;

        private AssetRequest _defaultRequest;

        private bool _isDisposed;

        /// <summary>
        /// Zenject calls this through method injection after construction, so the loader registry
        /// and async processor are null until it runs.
        /// </summary>
        [Inject]
        public void ConstructAssetManager(AsyncProcessor asyncProcessor, AssetLoaderRegistry registry)
        {
            _asyncProcessor = asyncProcessor;
            _registry = registry;
        }

        public abstract Task<FileManifestEntry> ResolveEntry(Guid assetKey, CancellationToken cancelToken);
        public abstract AssetRequest CreateAssetRequest();

        public IObservableRx<FileManifestSource> OnAvailableSourceAdded
        {
            get { return _onAvailableSourceAdded; }
        }
        public IObservableRx<FileManifestSource> OnAvailableSourceRemoved
        {
            get { return _onAvailableSourceRemoved; }
        }
        public IObservableRx<IEnumerable<FileManifestEntry>> OnAvailableEntriesAdded
        {
            get { return _onAvailableEntriesAdded; }
        }
        public IObservableRx<FileManifestEntry> OnRemovedAvailableEntryStream
        {
            get { return _onAvailableEntryRemoved; }
        }
        public IReadOnlyList<FileManifestSource> AvailableSources
        {
            get { return _availableSources; }
        }
        public IReadOnlyList<FileManifestEntry> AvailableEntries
        {
            get { return _availableEntries; }
        }
        /// <summary>
        /// Created on first access through the subclass's CreateAssetRequest and reused on every
        /// later access.
        /// </summary>
        public AssetRequest DefaultRequest
        {
            get
            {
                if (_defaultRequest == null)
                {
                    _defaultRequest = CreateAssetRequest();
                }
                return _defaultRequest;
            }
        }
        public FileManifestSource FindSource(Guid assetKey)
        {
            return _availableSourcesKeyLookup.TryGetValue(assetKey);
        }
        /// <summary>
        /// With isRelativeToProjectRoot the path must equal the source's ProjectPath exactly;
        /// otherwise any source whose ProjectPath ends with it matches, so "Icons/a.png" matches
        /// "Assets/Icons/a.png". Results are produced lazily as the caller enumerates.
        /// </summary>
        public IEnumerable<FileManifestSource> FindSources(string projectPath, bool isRelativeToProjectRoot = true)
        {
            foreach (var source in _availableSources)
            {
                if ((isRelativeToProjectRoot && source.ProjectPath == projectPath)
                    || (!isRelativeToProjectRoot && source.ProjectPath.EndsWith(projectPath)))
                {
                    yield return source;
                }
            }
        }
        public FileManifestEntry FindEntry(Guid productionKey)
        {
            return _availableEntriesKeyLookup.TryGetValue(productionKey);
        }
        public IEnumerable<FileManifestEntry> FindEntriesBySource(Guid assetKey)
        {
            return _availableEntries.Where(cur => cur.Source == assetKey);
        }
        /// <summary>
        /// The lazy source sequence is enumerated twice, once to count it for the duplicate warning
        /// and once to collect entries, so entries from every matching source come back grouped by
        /// source, in source order.
        /// </summary>
        public IEnumerable<FileManifestEntry> FindEntriesBySource(string projectPath, bool isRelativeToProjectRoot = true)
        {
            var sources = FindSources(projectPath, isRelativeToProjectRoot);
            var sourcesCount = sources.Count();
            if (sourcesCount > 1)
            {
                Log.Warn("Found more that one source entry for project path " + projectPath);
            }

            foreach (var source in sources)
            {
                foreach (var curEntry in _availableEntries)
                {
                    if (curEntry.Source == source.AssetKey)
                    {
                        yield return curEntry;
                    }
                }
            }
        }
        public IEnumerable<FileManifestEntry> FindEntriesByType(MtFileTypes fileType)
        {
            return _availableEntries.Where(cur => cur.FileType == fileType);
        }
        public bool ContainsKey(Guid key)
        {
            return _availableKeys.Contains(key);
        }
        /// <summary>
        /// Walks both lists from the end so that each removal doesn't shift indices still to be
        /// visited; entries are removed before sources, and each removal raises its own removed
        /// notification.
        /// </summary>
        protected virtual void ClearAvailableKeys()
        {
            for (var i = _availableEntries.Count - 1; i >= 0; i--)
            {
                RemoveAvailableEntry(_availableEntries[i]);
            }
            for (var i = _availableSources.Count - 1; i >= 0; i--)
            {
                RemoveAvailableSource(_availableSources[i]);
            }
        }
        /// <summary>
        /// A key already present, whether it belongs to a source or an entry, raises an exception
        /// instead. The existing source is looked up only to enrich the message, and it is null
        /// when the key belongs to an entry, hence the null-conditional access.
        /// </summary>
        protected void AddAvailableSource(FileManifestSource source)
        {
            if (_availableKeys.Add(source.AssetKey))
            {
                _availableSources.Add(source);
                _availableSourcesKeyLookup.Add(source.AssetKey, source);
                _onAvailableSourceAdded.OnNext(source);
            }
            else
            {
                var primarySource = _availableSources.FirstOrDefault(s => s.AssetKey == source.AssetKey);
                throw Assert.CreateException(
                    string.Format("SourceKey {0} with path '{1}' and primary source {2} "
                        , source.AssetKey, source.ProjectPath, source.PrimaryContentKey)
                    + string.Format("already in use for '{0}' with primary source '{1}'"
                        , primarySource?.ProjectPath, primarySource?.PrimaryContentKey));
            }
        }
        /// <summary>
        /// The key is removed from the set as the argument of the assertion, whose check fails when
        /// the source was never added.
        /// </summary>
        protected void RemoveAvailableSource(FileManifestSource source)
        {
            Assert.That(_availableKeys.Remove(source.AssetKey), "key not in use");
            _availableSources.Remove(source);
            _availableSourcesKeyLookup.Remove(source.AssetKey);
            _onAvailableSourceRemoved.OnNext(source);
        }
        /// <summary>
        /// Each entry's key must be new to the shared key set; after all entries are registered,
        /// subscribers get the whole batch once and then each entry on its own.
        /// </summary>
        protected void AddAvailableEntries(IEnumerable<FileManifestEntry> entries)
        {
            foreach (var entry in entries)
            {
                Assert.That(_availableKeys.Add(entry.Key), "key already in use");
                _availableEntries.Add(entry);
                _availableEntriesKeyLookup.Add(entry.Key, entry);
            }
            _onAvailableEntriesAdded.OnNext(entries);
            foreach (var entry in entries) { _onAddedAvailableEntry.OnNext(entry); }
        }
        protected void RemoveAvailableEntry(FileManifestEntry entry)
        {
            Assert.That(_availableKeys.Remove(entry.Key), "key not in use");
            _availableEntries.Remove(entry);
            _availableEntriesKeyLookup.Remove(entry.Key);
            _onAvailableEntryRemoved.OnNext(entry);
        }

        /// <summary>
        /// Only marks the provider disposed, and a second call fails the assertion; being virtual,
        /// it lets subclasses add their own cleanup.
        /// </summary>
        public virtual void Dispose()
        {
            Assert.That(!_isDisposed, "asset provider is already disposed");
            _isDisposed = true;
        }
    }
}
