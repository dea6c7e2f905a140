namespace ModestTree.Mellevo
{
    using ModestTree.Util;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using UnityEngine;
    using UnityEngine.Networking;
    using Zenject;

    public class HttpAssetProvider : AssetProvider, IAssetManager
    {
        /// <summary>
        /// Keyed by entry key, but only entries with a LocalPath get a PathItem, so the path
        /// lookups below need a key that resolves to such an entry.
        /// </summary>
        private readonly Dictionary<Guid, PathItem> _pathLookup = new Dictionary<Guid, PathItem>();
        /// <summary>
        /// Maps an entry key to the key it references; GetReferencedKey walks these links until it
        /// reaches a key that has none.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _referenceLookup = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Holds every entry of every added manifest; Dictionary.Add is used, so a key that appears
        /// in two added manifests makes AddProject throw.
        /// </summary>
        private readonly Dictionary<Guid, FileManifestEntry> _entries = new Dictionary<Guid, FileManifestEntry>();
        /// <summary>
        /// Holds the same headers as each entry's PathItem, stored again by key so Request can read
        /// them without the path item.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, string>> _requestHeaders = new Dictionary<Guid, Dictionary<string, string>>();
        /// <summary>
        /// Manifests currently added; Dispose asserts that this set is empty.
        /// </summary>
        private readonly HashSet<FileManifest> _fileManifests = new HashSet<FileManifest>();

        private SerializationManager _serializationManager;
        private FileSystemAccess _fileSystemAccess;

        [Inject]
        public void ConstructHttpAssetManager(
            SerializationManager serializationManager,
            AsyncProcessor asyncProcessor,
            FileSystemAccess fileSystemAccess)
        {
            // Zenject calls this method after construction, so these fields stay null until
            // injection has run.
            _serializationManager = serializationManager;
            _asyncProcessor = asyncProcessor;
            _fileSystemAccess = fileSystemAccess;
        }

        /// <summary>
        /// Asserts that every manifest was removed through RemoveProject before the base class
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            Assert.That(_fileManifests.Count == 0, "All FileManifests have not been disposed!");
            base.Dispose();
        }

        /// <summary>
        /// Subscriptions go straight to the serialization manager, so handlers are stored there and
        /// fire for its deserializations, including the one in LoadFileManifest.
        /// </summary>
        public event EventHandler<DeserializeFailedEventArgs> DeserializeFailed
        {
            add => _serializationManager.DeserializeFailed += value;
            remove => _serializationManager.DeserializeFailed -= value;
        }

        public async Task<string> LoadFileManifestText(string fileManifestPath, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            Assert.That(UrlUtil.TrySplitUrl(fileManifestPath, out _, out _, out _, out _),
                $"Invalid project path URL: '{fileManifestPath}'");

            return await DownloadText(fileManifestPath, requestHeaders, cancel);
        }

        public async Task<FileManifest> LoadFileManifest(string fileManifestPath, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            var fileManifestText = await LoadFileManifestText(fileManifestPath, requestHeaders, cancel);
            // An empty download returns null instead of trying to deserialize, so callers must
            // check for null.
            if (string.IsNullOrEmpty(fileManifestText))
            {
                Log.Error("File manifest text was empty!");
                return null;
            }

            return _serializationManager.DeserializeFromXml<FileManifest>(fileManifestText, null);
        }

        public void AddProject(string projectPath, string cachePath, Dictionary<string, string> requestHeaders, FileManifest fileManifest)
        {
            Assert.That(fileManifest != null, "Cannot add an empty file manifest!");

            // A project path is optional; when given it must be http or https, because source
            // paths are built from it by URL combination.
            if (!string.IsNullOrEmpty(projectPath))
            {
                Assert.That(UrlUtil.TrySplitUrl(projectPath, out var mode, out _, out _, out _)
                            && (mode == "https://" || mode == "http://"),
                    $"Invalid project path URL: '{projectPath}'");
            }

            // HashSet.Add returns false for a manifest that is already present, which fails the
            // assertion and blocks a second registration.
            Assert.That(_fileManifests.Add(fileManifest),
                "Unable to add FileManifest; manifest has already been loaded!");

            foreach (var entry in fileManifest.Files)
            {
                // Every entry is recorded here, whether or not it has a LocalPath.
                _entries.Add(entry.Key, entry);

                // Only entries with a LocalPath get source and cache paths and request headers.
                if (entry.LocalPath != null)
                {
                    var pathItem = new PathItem
                    {
                        RequestHeaders = requestHeaders
                    };

                    if (!string.IsNullOrEmpty(projectPath))
                    {
                        // With no project path, SourcePath stays null for this entry.
                        pathItem.SourcePath = UrlUtil.Combine(projectPath, entry.RemotePath);
                    }

                    if (!string.IsNullOrEmpty(cachePath))
                    {
                        var combinedCachePath = PathUtil.Combine(cachePath, PathUtil.NormalizeDirectorySeparators(entry.LocalPath));
                        Assert.That(IsInsideFolder(StripFileScheme(cachePath), StripFileScheme(combinedCachePath)),
                            $"Local path of entry '{entry.Key}' is outside the cache folder: '{entry.LocalPath}'");
                        pathItem.CachePath = combinedCachePath;
                    }

                    _pathLookup.Add(entry.Key, pathItem);
                    _requestHeaders.Add(entry.Key, requestHeaders);
                }

                // Reference links are recorded whether or not the entry has a LocalPath, so a
                // referencing entry without a local file still resolves through its target.
                if (entry.ReferencedEntry != null)
                {
                    _referenceLookup.Add(entry.Key, entry.ReferencedEntry.Value);
                }
            }

            // Sources are passed to the base before the entries, and RemoveProject removes them in
            // the opposite order.
            for (var i = 0; i < fileManifest.Sources.Count; i++)
            {
                AddAvailableSource(fileManifest.Sources[i]);
            }

            AddAvailableEntries(fileManifest.Files);
        }

        public void RemoveProject(FileManifest fileManifest)
        {
            // Fails if the manifest was never added or has already been removed.
            Assert.That(_fileManifests.Remove(fileManifest),
                "Unable to remove FileManifest; manifest has not been loaded!");

            // The lookups are cleared before the base is told about the removal; Remove on a
            // missing key does nothing, so entries without a LocalPath or a reference cause no
            // error.
            foreach (var entry in fileManifest.Files)
            {
                _entries.Remove(entry.Key);
                _pathLookup.Remove(entry.Key);
                _requestHeaders.Remove(entry.Key);
                _referenceLookup.Remove(entry.Key);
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

        /// <summary>
        /// Follows references first, then resolves synchronously, so the returned task is already
        /// complete.
        /// </summary>
        public override Task<FileManifestEntry> ResolveEntry(Guid referenceKey, CancellationToken cancel)
        {
            return Task.FromResult(FindEntry(GetReferencedKey(referenceKey)));
        }

        public string GetManifestPath(Guid assetKey)
        {
            var entry = FindEntry(GetReferencedKey(assetKey));
            // The indexer throws KeyNotFoundException when the final entry had no LocalPath, since
            // only such entries have a PathItem.
            return _pathLookup[entry.Key].SourcePath;
        }

        public string GetCachePath(Guid assetKey)
        {
            var entry = FindEntry(GetReferencedKey(assetKey));
            return _pathLookup[entry.Key].CachePath;
        }

        /// <summary>
        /// Returns the same string as GetManifestPath.
        /// </summary>
        public string GetManifestUrl(Guid assetKey)
        {
            return GetManifestPath(assetKey);
        }

        public async Task<string> GetAccessPath(Guid assetKey, CancellationToken cancel)
        {
            var entry = FindEntry(GetReferencedKey(assetKey));
            var pathItem = _pathLookup[entry.Key];

            if (pathItem.CachePath != null)
            {
                await UpdateCachedItem(pathItem.SourcePath, pathItem.CachePath, pathItem.RequestHeaders, cancel);
                return pathItem.CachePath;
            }

            return pathItem.SourcePath;
        }

        public async Task<string> GetAccessUrl(Guid assetKey, CancellationToken cancel)
        {
            return await GetAccessPath(assetKey, cancel);
        }

        public Guid GetReferencedKey(Guid key)
        {
            // Example: with links A to B and B to C, key A becomes C; a key with no link comes
            // back unchanged.
            while (_referenceLookup.TryGetValue(key, out var referencedKey))
            {
                key = referencedKey;
            }

            return key;
        }

        public async Task ClearStaleCachedAssets(string cachePath, FileManifest oldFileManifest, FileManifest newFileManifest)
        {
            Assert.That(oldFileManifest != null, "Cannot add an empty file manifest!");
            Assert.That(newFileManifest != null, "Cannot add an empty file manifest!");
            Assert.That(!string.IsNullOrEmpty(cachePath), "Cache path cannot be empty!");

            Assert.That(cachePath.StartsWith("file://"), "Invalid cache path!");
            var normalizedCachePath = cachePath.Substring("file://".Length);

            // Indexing the new manifest by key gives a direct lookup for each old entry; if a key
            // repeats, the indexer keeps the last entry.
            var newAssets = new Dictionary<Guid, FileManifestEntry>();
            foreach (var entry in newFileManifest.Files)
            {
                newAssets[entry.Key] = entry;
            }

            for (var i = 0; i < oldFileManifest.Files.Count; i++)
            {
                // ReSharper disable once LoopCanBeConvertedToQuery
                var entry = oldFileManifest.Files[i];
                // An old entry is skipped only when the new manifest has the same key with an
                // equal LastModified; otherwise its cached file is deleted, and UpdateCachedItem,
                // which skips files that exist, downloads it again on the next access.
                if (newAssets.TryGetValue(entry.Key, out var newEntry))
                {
                    if (entry.LastModified == newEntry.LastModified)
                    {
                        continue;
                    }
                }

                // File has changed or doesn't exist in the cache, so delete it if it exists
                if (!string.IsNullOrEmpty(entry.LocalPath))
                {
                    var normalizedPath = PathUtil.CombineAndNormalize(normalizedCachePath, entry.LocalPath);

                    // A LocalPath that leaves the cache root is logged and skipped, so no file
                    // outside the root is deleted.
                    if (!IsInsideFolder(normalizedCachePath, normalizedPath))
                    {
                        Log.Error($"Local path of entry '{entry.Key}' is outside the cache folder: '{entry.LocalPath}'");
                        continue;
                    }

                    if (await _fileSystemAccess.FileExists(normalizedPath))
                    {
                        await _fileSystemAccess.DeleteFileAsync(normalizedPath);
                    }
                }
            }
        }

        /// <summary>
        /// Each request gets its own set of tracked keys but reads the provider's shared lookups.
        /// </summary>
        public override AssetRequest CreateAssetRequest()
        {
            return new Request(this);
        }

        private static string StripFileScheme(string path)
        {
            // A path without the scheme is returned unchanged.
            return path.StartsWith("file://") ? path.Substring("file://".Length) : path;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Example: base '/cache' becomes '/cache/'; '/cache/a/b' passes, '/cache/../etc/x'
            // resolves to '/etc/x' and fails, and '/cache2/x' fails because the added separator
            // stops a bare prefix match. An empty base counts as the current directory, and the
            // ordinal comparison is case-sensitive.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks disk or network by scheme and decodes the bytes through a memory stream; the
        /// request headers are used only on the network path.
        /// </summary>
        private async Task<string> DownloadText(string url, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            byte[] data = null;
            if (url.StartsWith("file://"))
            {
                data = await DownloadLocal(url, cancel);
            }
            else
            {
                data = await DownloadRemote(url, requestHeaders, cancel);
            }

            using (var stream = new MemoryStream(data))
                return await stream.ReadAllTextAsync(cancel);
        }

        private async Task<byte[]> DownloadBinary(string url, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            byte[] data = null;
            if (url.StartsWith("file://"))
            {
                data = await DownloadLocal(url, cancel);
            }
            else
            {
                data = await DownloadRemote(url, requestHeaders, cancel);
            }

            return data;
        }

        private async Task<string> DownloadText(Guid assetKey, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            // The key is first turned into a cache or source path, which may download into the
            // cache, and then that path is read.
            var url = await GetAccessUrl(assetKey, cancel);
            return await DownloadText(url, requestHeaders, cancel);
        }

        private async Task<byte[]> DownloadBinary(Guid assetKey, Dictionary<string, string> requestHeaders, CancellationToken cancel)
        {
            var url = await GetAccessUrl(assetKey, cancel);
            return await DownloadBinary(url, requestHeaders, cancel);
        }

        private async Task UpdateCachedItem(string url, string cachePath, Dictionary<string, string> requestHeaders,
            CancellationToken cancel)
        {
            Assert.That(cachePath.StartsWith("file://"));
            var normalizedPath = cachePath.Substring("file://".Length);

            // An existing file is used as it is; staleness is handled only by
            // ClearStaleCachedAssets.
            if (await _fileSystemAccess.FileExists(normalizedPath))
            {
                return;
            }

            var moveFile = false;
            var tempFilePath = PathUtil.CreateTemporaryFilePath();

            try
            {
                using (var request = new UnityWebRequest(url))
                using (cancel.Register(request.Abort))
                {
                    // Download into a temporary file and then move it if it's not aborted to prevent corrupted files
                    request.downloadHandler = new DownloadHandlerFile(tempFilePath);

                    if (requestHeaders != null)
                    {
                        foreach (var header in requestHeaders)
                        {
                            request.SetRequestHeader(header.Key, header.Value);
                        }
                    }

                    var webop = request.SendWebRequest();
                    // Polls until the request is done; the poll throws when the token is
                    // cancelled, which leaves moveFile false so the partial temporary file goes to
                    // DeleteFile.
                    await _asyncProcessor.ProcessAsync(() =>
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (webop == null)
                        {
                            throw new OperationCanceledException();
                        }

                        return webop.isDone;
                    });

                    // Network and HTTP failures throw before moveFile is set, so a failed response
                    // is not moved into the cache path.
                    if (webop.webRequest.isNetworkError)
                    {
                        throw Assert.CreateException($"Failed to send a request due to a network error. Url: '{url}' Status Code: '{webop.webRequest.responseCode}' Error: '{webop.webRequest.error}'");
                    } else if (webop.webRequest.isHttpError)
                    {
                        // A 404 gets its own message asking the caller to check the URL.
                        if (webop.webRequest.responseCode == 404)
                        {
                            throw Assert.CreateException("Request finished successfully, but the resource wasn't found (error 404). Make sure the url is valid. " +
                                                          $"Url: '{url}' Status Code: '{webop.webRequest.responseCode}' Error: '{webop.webRequest.error}'");
                        }

                        throw Assert.CreateException($"Request finished Successfully, but the server sent an error. Url: '{url}' Status Code: '{webop.webRequest.responseCode}' Error: '{webop.webRequest.error}'");
                    }
                }

                // Reached only when the request completed without a network or HTTP error.
                moveFile = true;
            }
            finally
            {
                // The finally block runs on success, failure and cancellation, so the temporary
                // file is either moved to the cache path or passed to DeleteFile.
                if (moveFile)
                {
                    PathUtil.MoveConsistent(tempFilePath, normalizedPath);
                }
                else
                {
                    PathUtil.DeleteFile(tempFilePath);
                }
            }
        }

        private async Task<byte[]> DownloadRemote(string url, Dictionary<string, string> requestHeaders,
            CancellationToken cancel)
        {
            // Start time in milliseconds, used by the log written in the finally block.
            var downloadStart = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Stays -1 when no response code was read, for example when sending or awaiting the
            // request throws.
            long httpStatus = -1;
            Exception exceptionThrown = null;
            try
            {
                using (var request = new UnityWebRequest(url))
                using (cancel.Register(request.Abort))
                {
                    if (requestHeaders != null)
                    {
                        foreach (var header in requestHeaders)
                        {
                            request.SetRequestHeader(header.Key, header.Value);
                        }
                    }

                    request.downloadHandler = new DownloadHandlerBuffer();

                    var webop = request.SendWebRequest();
                    // Unlike UpdateCachedItem, this poll does not check the token; cancellation
                    // reaches the request only through the Abort registration above.
                    await _asyncProcessor.ProcessAsync(() => webop.isDone);
                    httpStatus = webop.webRequest.responseCode;

                    // Both kinds of failure throw the same message; the catch block records it for
                    // the log and rethrows.
                    if (webop.webRequest.isNetworkError || webop.webRequest.isHttpError)
                    {
                        throw Assert.CreateException($"Request finished Successfully, but the server sent an error. Url: '{url}' Status Code: '{webop.webRequest.responseCode}' Error: '{webop.webRequest.error}'");
                    }

                    // The whole response comes back as one byte array held by the buffer handler.
                    return webop.webRequest.downloadHandler.data;
                }
            }
            catch (Exception ex)
            {
                exceptionThrown = ex;
                throw;
            }
            finally
            {
                // Writes one log line per download, whether it succeeded or failed, with the
                // status, the duration, and the exception message or 'None'.
                var downloadEnd = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                var diff = downloadEnd - downloadStart;
                Log.InfoKvp("ASSET DL",
                    ("method", "GET"),
                    ("url", url.Quote()),
                    ("http_code", $"{httpStatus}"),
                    ("duration", $"{diff}ms"),
                    ("exception", exceptionThrown?.Message ?? "None"));
            }
        }

        /// <summary>
        /// Strips the scheme and asserts that the file exists before reading; the cancellation
        /// token is passed on to the read.
        /// </summary>
        private async Task<byte[]> DownloadLocal(string url, CancellationToken cancel)
        {
            Assert.That(url.StartsWith("file://"));
            var normalizedPath = url.Substring("file://".Length);

            Assert.That(File.Exists(normalizedPath), "File not found.");

            return await _fileSystemAccess.ReadAllBytesAsync(normalizedPath, cancel);
        }

        /// <summary>
        /// Locations for one entry: SourcePath is null without a project path, and CachePath is
        /// null without a cache path.
        /// </summary>
        private class PathItem
        {
            public Dictionary<string, string> RequestHeaders;
            public string SourcePath;
            public string CachePath;
        }

        /// <summary>
        /// A per-request view over the provider's lookups that records which keys it has resolved.
        /// </summary>
        private class Request : AssetRequest
        {
            private readonly HttpAssetProvider _owner;
            /// <summary>
            /// Holds the requested key and each key reached through references during ResolveEntry;
            /// IsTracking reads this set.
            /// </summary>
            private readonly HashSet<Guid> _tracked = new HashSet<Guid>();

            public Request(HttpAssetProvider owner)
            {
                _owner = owner;
            }

            public override bool IsTracking(Guid assetKey)
            {
                return _tracked.Contains(assetKey);
            }

            public override IReadOnlyDictionary<string, string> GetHeaders(Guid assetKey)
            {
                // Looks up the key as given, without following references, and returns null when
                // no headers were stored for it.
                _owner._requestHeaders.TryGetValue(assetKey, out var headers);
                return headers;
            }

            public FileManifestEntry ResolveEntry(Guid assetKey)
            {
                var key = assetKey;
                // Keys are tracked before resolution, so a failed resolution still leaves the keys
                // it walked marked.
                _tracked.Add(key);
                while (_owner._referenceLookup.TryGetValue(key, out var referencedKey))
                {
                    key = referencedKey;
                    _tracked.Add(key);
                }

                var entry = _owner.FindEntry(key);
                if (entry == null)
                {
                    // The message names the requested key, not the final key reached through
                    // references.
                    throw new FileIoException("can not resolve key {0} to a file".Fmt(assetKey));
                }

                return entry;
            }

            public override Task<FileManifestEntry> ResolveEntry(Guid assetKey, CancellationToken cancelToken)
            {
                return Task.FromResult(ResolveEntry(assetKey));
            }

            public override async Task<string> GetUrl(Guid assetKey, CancellationToken cancelToken)
            {
                // Goes through the provider, so a cached asset may be downloaded before its path
                // is returned.
                return await _owner.GetAccessUrl(assetKey, cancelToken);
            }

            public override async Task<byte[]> ReadBytes(Guid assetKey, CancellationToken cancelToken)
            {
                // Headers are looked up by the key the reference chain resolves to.
                var requestHeaders = _owner._requestHeaders.TryGetValue(_owner.GetReferencedKey(assetKey));
                return await _owner.DownloadBinary(assetKey, requestHeaders, cancelToken);
            }

            public override async Task<string> ReadText(Guid assetKey, CancellationToken cancelToken)
            {
                // Uses the same header lookup as ReadBytes, and the text is decoded from the
                // downloaded bytes.
                var requestHeaders = _owner._requestHeaders.TryGetValue(_owner.GetReferencedKey(assetKey));
                return await _owner.DownloadText(assetKey, requestHeaders, cancelToken);
            }
        }
    }
}
