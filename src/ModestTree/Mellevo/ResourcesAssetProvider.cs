/*
 * Serves game assets from Unity's Resources folder, indexed by the file manifests of loaded
 * projects. AddProject fills three GUID-keyed lookups from a manifest: entries, resource paths and
 * key-to-key references. RemoveProject takes them out again. Every later query first follows
 * reference chains to a final key, then maps that key to an entry or a Resources path. The nested
 * Request reads bytes or text through those paths. It also records every key it touched while
 * resolving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ResourcesAssetProvider : AssetProvider
    {
        /// <summary>
        /// Maps an entry key to its normalized Resources path; only entries that have a LocalPath
        /// get one.
        /// </summary>
        private readonly Dictionary<Guid, string> _pathLookup = new Dictionary<Guid, string>();
        /// <summary>
        /// Maps an entry key to the key it points at; following these links repeatedly gives the
        /// final key.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _referenceLookup = new Dictionary<Guid, Guid>();
        private readonly Dictionary<Guid, FileManifestEntry> _entries = new Dictionary<Guid, FileManifestEntry>();
        /// <summary>
        /// Manifests currently added; Dispose requires this to be empty, so each AddProject needs a
        /// matching RemoveProject.
        /// </summary>
        private readonly HashSet<FileManifest> _fileManifests = new HashSet<FileManifest>();

        private SerializationManager _serializationManager;

        [Inject]
        public void ConstructResourcesAssetManager(SerializationManager serializationManager, ModestTree.Util.AsyncProcessor asyncProcessor)
        {
            _serializationManager = serializationManager;
            _asyncProcessor = asyncProcessor;
        }

        public override void Dispose()
        {
            // Every added manifest must have been removed with RemoveProject before disposal.
            Assert.That(_fileManifests.Count == 0, "All FileManifests have not been disposed!");
            base.Dispose();
        }

        public async Task<string> LoadFileManifestText(string fileManifestPath, CancellationToken cancel)
        {
            // The manifest is read from the fixed name "FileManifest" under the given folder, e.g.
            // "Proj" becomes "Proj/FileManifest".
            return await DownloadText(fileManifestPath + "/FileManifest", cancel);
        }

        public async Task<FileManifest> LoadFileManifest(string fileManifestPath, CancellationToken cancel)
        {
            var text = await LoadFileManifestText(fileManifestPath, cancel);

            // Empty or missing text is logged and returns null instead of throwing, so callers
            // must check for null.
            if (string.IsNullOrEmpty(text))
            {
                Log.Error("File manifest text was empty!");
                return null;
            }

            try
            {
                return _serializationManager.DeserializeFromXml<FileManifest>(text, null, "ResourceAssetManager " + fileManifestPath);
            }
            catch (DeserializationException e)
            {
                Log.Error("Failed to deserialize file manifest: " + e.Message);
                // A deserialization failure is logged and then rethrown unchanged.
                throw;
            }
        }

        public void AddProject(string resourcePath, FileManifest fileManifest)
        {
            Assert.That(fileManifest != null, "Cannot add an empty file manifest!");
            // HashSet.Add returns false for a manifest already present, so adding the same
            // manifest twice fails here.
            Assert.That(_fileManifests.Add(fileManifest), "Unable to add FileManifest; manifest has already been loaded!");

            foreach (var entry in fileManifest.Files)
            {
                // Dictionary.Add throws on a key that is already present, so two manifests may not
                // share an entry key.
                _entries.Add((Guid)entry.Key, entry);

                if (entry.LocalPath != null)
                {
                    var path = resourcePath + "/" + entry.LocalPath;
                    // Both separators become '/', e.g. "Proj" + "/" + "Art\\Icon.txt" becomes
                    // "Proj/Art/Icon.txt".
                    path = PathUtil.NormalizeDirectorySeparators(path, '/');
                    _pathLookup.Add((Guid)entry.Key, path);
                }

                if (entry.ReferencedEntry.HasValue)
                {
                    _referenceLookup.Add((Guid)entry.Key, (Guid)entry.ReferencedEntry.Value);
                }
            }

            foreach (var source in fileManifest.Sources)
            {
                AddAvailableSource(source);
            }

            AddAvailableEntries(fileManifest.Files);
        }

        public void RemoveProject(FileManifest fileManifest)
        {
            // Removing a manifest that was never added fails this assertion.
            Assert.That(_fileManifests.Remove(fileManifest), "Unable to remove FileManifest; manifest has not been loaded!");

            foreach (var entry in fileManifest.Files)
            {
                _entries.Remove((Guid)entry.Key);
                _pathLookup.Remove((Guid)entry.Key);
                _referenceLookup.Remove((Guid)entry.Key);
            }

            foreach (var entry in fileManifest.Files)
            {
                RemoveAvailableEntry(entry);
            }

            foreach (var source in fileManifest.Sources)
            {
                RemoveAvailableSource(source);
            }
        }

        public override Task<FileManifestEntry> ResolveEntry(Guid referenceKey, CancellationToken cancel)
        {
            // The key is resolved through the reference chain before its entry is looked up.
            return Task.FromResult(FindEntry(GetReferencedKey(referenceKey)));
        }

        public string GetAccessPath(Guid assetKey)
        {
            var entry = FindEntry(GetReferencedKey(assetKey));
            // The indexer throws KeyNotFoundException when the final entry had no LocalPath.
            return _pathLookup[(Guid)entry.Key];
        }

        /// <summary>
        /// Follows reference links until a key has none; with A→B and B→C, A resolves to C, and an
        /// unlinked key returns itself.
        /// </summary>
        public Guid GetReferencedKey(Guid key)
        {
            Guid referencedKey;
            while (_referenceLookup.TryGetValue(key, out referencedKey))
            {
                key = referencedKey;
            }

            return key;
        }

        public override AssetRequest CreateAssetRequest()
        {
            return new Request(this);
        }

        async Task<string> DownloadText(string url, CancellationToken cancel)
        {
            byte[] bytes = null;
            bytes = await DownloadLocal(url, cancel);

            using (var stream = new MemoryStream(bytes))
            {
                return await stream.ReadAllTextAsync(cancel);
            }
        }

        async Task<byte[]> DownloadBinary(string url, CancellationToken cancel)
        {
            return await DownloadLocal(url, cancel);
        }

        async Task<string> DownloadText(Guid assetKey, CancellationToken cancel)
        {
            var path = GetAccessPath(assetKey);
            return await DownloadText(path, cancel);
        }

        async Task<byte[]> DownloadBinary(Guid assetKey, CancellationToken cancel)
        {
            var path = GetAccessPath(assetKey);
            return await DownloadBinary(path, cancel);
        }

        /// <summary>
        /// The result comes back synchronously, wrapped in a completed task; the cancellation token
        /// is not checked.
        /// </summary>
        Task<byte[]> DownloadLocal(string url, CancellationToken cancel)
        {
            // Resources.Load takes paths without the extension, so a trailing ".txt" is stripped
            // in any letter case, e.g. "Proj/Art/Icon.TXT" becomes "Proj/Art/Icon"; other
            // extensions are kept.
            if (StringExtensions.CaseInsensitiveEndsWith(url, ".txt"))
            {
                url = url.Substring(0, url.Length - ".txt".Length);
            }
#pragma warning disable 618
            return Task.FromResult(UnityEngine.Resources.Load<TextAsset>(url).bytes);
        }
        
        /// <summary>
        /// One asset request per CreateAssetRequest call; it keeps its own set of tracked keys and
        /// shares the owner's lookups.
        /// </summary>
        class Request : AssetRequest
        {
            private readonly ResourcesAssetProvider _owner;
            private readonly HashSet<Guid> _tracked = new HashSet<Guid>();

            public Request(ResourcesAssetProvider owner)
            {
                _owner = owner;
            }

            public override bool IsTracking(Guid assetKey)
            {
                return _tracked.Contains(assetKey);
            }

            public override IReadOnlyDictionary<string, string> GetHeaders(Guid assetKey)
            {
                // This provider supplies no request headers.
                return null;
            }

            /// <summary>
            /// Every key visited in the chain is tracked, not only the first one; resolving A
            /// through A→B→C tracks A, B and C.
            /// </summary>
            public FileManifestEntry ResolveEntry(Guid assetKey)
            {
                var key = assetKey;
                _tracked.Add(key);
                Guid referencedKey;
                while (_owner._referenceLookup.TryGetValue(key, out referencedKey))
                {
                    key = referencedKey;
                    _tracked.Add(key);
                }

                var entry = _owner.FindEntry(key);

                // Unlike the owner's ResolveEntry, this one throws FileIoException when no entry
                // is found, and the message names the key that was asked for.
                if (entry == null)
                {
                    throw new FileIoException("can not resolve key {0} to a file".Fmt(assetKey));
                }

                return entry;
            }

            public override Task<FileManifestEntry> ResolveEntry(Guid assetKey, CancellationToken cancelToken)
            {
                return Task.FromResult(ResolveEntry(assetKey));
            }

            public override Task<string> GetUrl(Guid assetKey, CancellationToken cancelToken)
            {
                // The "URL" here is the Resources path that GetAccessPath returns.
                return Task.FromResult(_owner.GetAccessPath(assetKey));
            }

            public override async Task<byte[]> ReadBytes(Guid assetKey, CancellationToken cancelToken)
            {
                return await _owner.DownloadBinary(assetKey, cancelToken);
            }

            public override async Task<string> ReadText(Guid assetKey, CancellationToken cancelToken)
            {
                return await _owner.DownloadText(assetKey, cancelToken);
            }
        }
    }
}
