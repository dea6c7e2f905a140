using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;
using System.Threading;
using UnityEngine.Networking;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace ModestTree.Mellevo
{
    public class HttpAssetManager : AssetManager
    {
        /// <summary>
        /// Maps each manifest key to its path relative to the project location, which
        /// GetUrlInternal appends to build download URLs.
        /// </summary>
        readonly Dictionary<Guid, string> _pathLookup = new Dictionary<Guid, string>();
        /// <summary>
        /// Maps a key to the key it redirects to; GetReferencedKey follows these links until a key
        /// has none.
        /// </summary>
        readonly Dictionary<Guid, Guid> _referenceLookup = new Dictionary<Guid, Guid>();
        readonly Dictionary<Guid, FileSystemEntry> _entries = new Dictionary<Guid, FileSystemEntry>();

        SerializationManager _serializationManager;
        FileManifest _fileManifest;
        string _projectLocation;
        string _manifestPath;

        [Inject]
        public void ConstructHttpAssetManager(
            SerializationManager serializationManager,
            AsyncProcessor asyncProcessor,
            [Inject(Id = "ProjectLocation")]string projectLocation)
        {
            _serializationManager = serializationManager;
            _asyncProcessor = asyncProcessor;
            _projectLocation = projectLocation;
        }

        public override async Task RefreshFileSystem()
        {
            _manifestPath = UrlUtil.EscapeUrl(UrlUtil.Combine(_projectLocation, "filemanifest.xml"));
            var manifestText = await DownloadText(_manifestPath);

            _fileManifest = _serializationManager.DeserializeFromXml<FileManifest>(manifestText);

            // For simplicity we convert these arrays to dictionaries so that we can look things up easier
            _entries.Clear();
            // Files and Paths are parallel arrays, so Paths[i] belongs to Files[i]; Dictionary.Add
            // throws if the manifest lists a key twice.
            for (int i = 0; i < _fileManifest.Count; i++)
            {
                _entries.Add(_fileManifest.Files[i].Key, _fileManifest.Files[i]);
            }

            _pathLookup.Clear();
            for (int i = 0; i < _fileManifest.Count; i++)
            {
                _pathLookup.Add(_fileManifest.Files[i].Key, _fileManifest.Paths[i]);
            }

            _referenceLookup.Clear();
            foreach (var pair in _fileManifest.References)
            {
                _referenceLookup.Add(pair.Key, pair.Value);
            }

            // Update the baseclass AvailableKeys array
            ClearAvailableKeys();
            // The old set is cleared first, so afterwards exactly the keys in the current manifest
            // are available.
            for (int i = 0; i < _fileManifest.Count; i++)
            {
                SetAvailableKey(_fileManifest.Files[i].Key, true);
            }
        }

        public override FileSystemEntry GetEntry(Guid assetKey)
        {
            return _entries.TryGetValue(assetKey);
        }

        public override FileSystemEntry GetEntry(string projectPath)
        {
            // Linear scan over all entries that returns the first whose path matches under
            // PathUtil.IsPathEqual.
            return _entries.Values.FirstOrDefault(cur => PathUtil.IsPathEqual(cur.ProjectPath, projectPath));
        }

        public override Task<FileSystemEntry> ResolveEntry(Guid assetKey)
        {
            // Redirects are followed first, so a replaced key resolves to its final entry; the
            // task is already complete when returned.
            return Task.FromResult(GetEntry(GetReferencedKey(assetKey)));
        }

        public Guid GetReferencedKey(Guid key)
        {
            Guid nextKey;
            // With A→B and B→C in the lookup, key A yields C, while a key with no redirect comes
            // back unchanged.
            while (_referenceLookup.TryGetValue(key, out nextKey))
            {
                key = nextKey;
            }

            return key;
        }

        public override Task<string> GetUrl(Guid assetKey, CancellationToken cancelToken)
        {
            return GetUrlInternal(assetKey);
        }

        private async Task<string> GetUrlInternal(Guid assetKey)
        {
            var entry = await ResolveEntry(assetKey);

            if (entry == null)
            {
                throw new FileIoException("can not resolve key {0} to a file".Fmt(assetKey));
            }

            // The path lookup is indexed by the resolved entry's key, not by the key the caller
            // passed.
            return UrlUtil.EscapeUrl(UrlUtil.Combine(
                _projectLocation, _pathLookup[entry.Key]));
        }

        public override async Task<byte[]> ReadBytes(Guid assetKey, CancellationToken cancelToken)
        {
            var url = await GetUrlInternal(assetKey);
            return await DownloadBinary(url);
        }

        public override async Task<string> ReadText(Guid assetKey, CancellationToken cancelToken)
        {
            var url = await GetUrlInternal(assetKey);
            return await DownloadText(url);
        }

        async Task<string> DownloadText(string url)
        {
            byte[] bytes = null;

            if (url.StartsWith("file://"))
            {
                bytes = await DownloadLocal(url);
            }
            else
            {
                bytes = await DownloadRemote(url);
            }

            // StreamReader detects the encoding from a byte order mark and otherwise decodes as
            // UTF-8.
            using (var stream = new MemoryStream(bytes))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        async Task<byte[]> DownloadBinary(string url)
        {
            byte[] bytes = null;

            if (url.StartsWith("file://"))
            {
                bytes = await DownloadLocal(url);
			}
			else
			{
                bytes = await DownloadRemote(url);
			}

			return bytes;
        }

        async Task<byte[]> DownloadRemote(string url)
        {
            // DownloadHandlerBuffer keeps the whole response body in memory; a GET needs no upload
            // handler.
            var webRequest = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET, new DownloadHandlerBuffer(), null);

            var webop = webRequest.SendWebRequest();

            // Waits, through the async processor, until the operation reports that it is done.
            await _asyncProcessor.ProcessAsync(() => webop.isDone);

            // Network failures and HTTP error status codes both raise an exception carrying the
            // response code and error text.
            if (webop.webRequest.isNetworkError || webop.webRequest.isHttpError)
            {
                throw Assert.CreateException("Request finished Successfully, but the server sent an error. Status Code: '{0}' Error: '{1}'", webop.webRequest.responseCode, webop.webRequest.error);
            }

            return webop.webRequest.downloadHandler.data;
        }

        async Task<byte[]> DownloadLocal(string url)
        {
            Assert.That(url.StartsWith("file://"));

            var localPath = UrlUtil.UnescapeUrl(url.Substring("file://".Length));

            using (var stream = PathUtil.OpenRead(localPath))
            {
                var bytes = new byte[stream.Length];

                // The Read below can return anytime it wants even if it doesn't read all the data
                // Therefore we have to loop
                int index = 0;
                int dataLength = (int)stream.Length;
                // ReadAsync may return fewer bytes than requested, so each pass continues from
                // index until the whole length is filled.
                while (index < dataLength)
                {
                    var bytesRead = await stream.ReadAsync(bytes, index, dataLength - index);
                    index += bytesRead;
                }

                Assert.That(index == dataLength);

                return bytes;
            }
        }
    }
}
