using ModestTree.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace ModestTree.Mellevo
{
    public class HttpFileIo : IFileIo
    {
        /// <summary>
        /// Base URL or file location, with backslashes turned into forward slashes so relative
        /// manifest paths can be combined onto it.
        /// </summary>
        private readonly string _projectLocation;
        private readonly SerializationManager _serializationManager;

        /// <summary>
        /// Maps each manifest entry's key to the path at the same index in the manifest's Paths
        /// list. It is rebuilt on every manifest load, and indexing it with a key not in the
        /// manifest throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, string> _pathLookup =
            new Dictionary<Guid, string>();

        /// <summary>
        /// Null until FindAllEntriesAsyncInternal has finished, so FindEntry, GetLastModifiedTime
        /// and BuildAssetAsync need that load to run first.
        /// </summary>
        private FileManifest _fileManifest;

        [Inject]
        public HttpFileIo(
            [Inject(Id = "httpProjectLocation")] string projectLocation,
            SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
            // For example, "C:\proj\data" becomes "C:/proj/data"; the log line below still prints
            // the value as it was passed in.
            _projectLocation = projectLocation.Replace('\\', '/');

            Log.Info("HttpFileIo: Using project URL '{0}'", projectLocation);
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        async Task<byte[]> DownloadRemoteAsync(
            string url)
        {
            // A new client is created for each download and disposed when the response body has
            // been read.
            using (var client = new HttpClient())
            {
                // A non-success status code throws rather than returning an error page's body as
                // if it were the file.
                var response = await client.GetAsync(new Uri(url));
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync();
                return bytes;
            }
        }

        async Task<byte[]> DownloadLocalAsync(
            string url)
        {
            Assert.That(url.StartsWith("file://"));
            var fileLocation =
                UrlUtil.UnescapeUrl(url.Substring("file://".Length));

            using (var stream = PathUtil.OpenRead(fileLocation))
            {
                var readPosition = 0;
                var readSize = (int)stream.Length;

                var byteBody = new byte[readSize];

                // ReadAsync may return fewer bytes than requested, so the loop keeps reading from
                // readPosition until the whole length is filled.
                while (readPosition < readSize)
                {
                    var curPos = readPosition;
                    var readBytes = await stream.ReadAsync(
                        byteBody, curPos, readSize - readPosition);

                    readPosition = curPos + readBytes;
                }

                Assert.That(readPosition == readSize);

                return byteBody;
            }
        }

        async Task<string> DownloadTextAsync(
            string url)
        {
            byte[] data = null;

            if (url.StartsWith("file://"))
            {
                data = await DownloadLocalAsync(url);
            }
            else
            {
                data = await DownloadRemoteAsync(url);
            }

            // StreamReader decodes as UTF-8 unless the bytes start with a byte order mark for
            // another encoding.
            using (var memStream = new System.IO.MemoryStream(data))
            using (var reader = new System.IO.StreamReader(memStream))
            {
                var text = reader.ReadToEnd();
                return text;
            }
        }

        async Task<byte[]> DownloadBinaryAsync(
            string url)
        {
            byte[] data = null;

            if (url.StartsWith("file://"))
            {
                data = await DownloadLocalAsync(url);
            }
            else
            {
                data = await DownloadRemoteAsync(url);
            }

            return data;
        }

        public IEnumerator<FileSystemEntry[]> FindAllEntriesAsync()
        {
            return CoRoutine.Wrap<FileSystemEntry[]>(FindAllEntriesAsyncInternal());
        }

        /// <summary>
        /// Yields null when no entry has the key.
        /// </summary>
        public IEnumerator<FileSystemEntry> FindEntry(Guid key)
        {
            var result =
                _fileManifest.Files.FirstOrDefault(cur => cur.Key == key);
            yield return result;
        }

        /// <summary>
        /// Matches project paths without regard to case, and yields the first match or null.
        /// </summary>
        public IEnumerator<FileSystemEntry> FindEntry(string projectPath)
        {
            var result =
                _fileManifest.Files.FirstOrDefault(
                    cur => cur.ProjectPath.CaseInsensitiveEquals(projectPath));

            yield return result;
        }

        IEnumerator FindAllEntriesAsyncInternal()
        {
            // The manifest always sits at the project root, and the URL is escaped only after the
            // file name has been combined onto the base.
            var downloadUri = UrlUtil.EscapeUrl(
                UrlUtil.Combine(_projectLocation, "filemanifest.xml"));

            var downloader = DownloadTextAsync(downloadUri);
            // Control is handed back to the coroutine runner until the Task completes, so reading
            // Result afterwards does not block.
            yield return downloader.AsIEnumerator();
            var data = downloader.Result;

            var fileManifest = _serializationManager
                .DeserializeFromXml<FileManifest>(data);

            Log.Info(
                "HttpFileIo - File manifest opened, contains {0} files total",
                fileManifest.Files.Count());

            _fileManifest = fileManifest;
            _pathLookup.Clear();
            // Files and Paths are walked as parallel lists up to the manifest's Count. Clearing
            // the table first drops keys from an earlier load, and Add throws if two entries share
            // a key.
            for (var i = 0; i < _fileManifest.Count; ++i)
            {
                _pathLookup.Add(
                    _fileManifest.Files[i].Key,
                    _fileManifest.Paths[i]);
            }

            yield return _fileManifest.Files.ToArray();
        }

        public IEnumerator<AssetBundle> ReadAssetBundleAsync(
            FileSystemEntry file)
        {
            var webRequest = UnityWebRequestAssetBundle
                .GetAssetBundle(GetUrl(file));

            // A CRC of 0 tells Unity to skip the checksum check. The new handler replaces the one
            // created by GetAssetBundle.
            var downloadHandler = new DownloadHandlerAssetBundle(
                webRequest.url, 0);

            webRequest.downloadHandler = downloadHandler;

            var runner = webRequest.SendWebRequest();

            // Polls once per frame until the request finishes, then yields the bundle from the
            // handler.
            while (!runner.isDone)
            {
                yield return null;
            }

            yield return downloadHandler.assetBundle;
        }

        public IEnumerator<WWW> ReadAssetAsync(FileSystemEntry file)
        {
            // This path is combined without EscapeUrl, unlike the URL built by GetUrl.
            var projectUri =
                UrlUtil.Combine(_projectLocation, _pathLookup[file.Key]);

            var transfer = FileSystemHelper
                .DownloadAssetBundle(projectUri, 0);

            while (transfer.Pump())
            {
                yield return null;
            }

            // On a transfer error it logs and ends without yielding a result, so the enumerator's
            // last value stays null.
            if (transfer.Current.error != null)
            {
                Log.Error("HttpFileIo.LoadAsset: error getting from \"{0}\": {1}",
                    transfer.Current.url, transfer.Current.error);

                yield break;
            }

            yield return transfer.Current;
        }

        public IEnumerator<byte[]> ReadAsync(FileSystemEntry file)
        {
            return CoRoutine.Wrap<byte[]>(ReadAsyncInternal(file.Key));
        }

        /// <summary>
        /// Keyed by Guid rather than by entry so that BuildBytesAsync can share it.
        /// </summary>
        IEnumerator ReadAsyncInternal(Guid key)
        {
            var url = GetUrl(key);
            var downloader = DownloadBinaryAsync(url);

            // We don't need to worry about async conflicts because we're running this as a coroutine
            yield return downloader.AsIEnumerator();

            yield return downloader.Result;
        }

        public IEnumerator<string> ReadTextAsync(FileSystemEntry file)
        {
            return CoRoutine.Wrap<string>(ReadTextAsyncInternal(file));
        }

        IEnumerator ReadTextAsyncInternal(FileSystemEntry file)
        {
            var url = GetUrl(file);
            var downloader = DownloadTextAsync(url);

            // We don't need to worry about async conflicts because we're running this as a coroutine
            yield return downloader.AsIEnumerator();

            yield return downloader.Result;
        }

        public IEnumerator<FileSystemEntry> WriteAsync(
            FileSystemEntry file, byte[] value, byte[] meta = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<FileSystemEntry> MoveAsync(
            FileSystemEntry file, string projectPath)
        {
            throw new NotImplementedException();
        }

        public IEnumerator DeleteAsync(FileSystemEntry file)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<FileSystemEntry> CreateFolder(string projectPath)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<string> GetUrlAsync(FileSystemEntry entry)
        {
            yield return GetUrl(entry);
        }

        public string GetUrl(FileSystemEntry entry)
        {
            return UrlUtil.EscapeUrl(UrlUtil.Combine(_projectLocation, _pathLookup[entry.Key]));
        }

        public string GetUrl(Guid key)
        {
            return UrlUtil.EscapeUrl(UrlUtil.Combine(_projectLocation, _pathLookup[key]));
        }

        public IEnumerator<DateTime?> GetLastModifiedTime(Guid assetKey)
        {
            // SingleOrDefault throws InvalidOperationException if the manifest holds more than one
            // entry with this key.
            var fileResult = _fileManifest.Files.Where(x => x.Key == assetKey).SingleOrDefault();

            yield return fileResult.LastModified;
        }

        public IEnumerator<WWW> BuildAssetAsync(Guid entry)
        {
            FileSystemEntry filemodel = _fileManifest.Files.Where(x => x.Key == entry).SingleOrDefault();

            // Fails the assertion when no manifest entry has the key.
            Assert.That(filemodel != null, "Can't Find Asset : {0}".Fmt(entry));

            IEnumerator<WWW> assetLoader = ReadAssetAsync(filemodel);

            while (assetLoader.Pump())
            {
                yield return null;
            }

            // After the loader finishes, this also waits for its WWW to report done. On the error
            // path the result is null, so the wait is skipped and null is yielded.
            while (assetLoader.Current != null && !assetLoader.Current.isDone)
            {
                yield return null;
            }

            yield return assetLoader.Current;
        }

        public IEnumerator<byte[]> BuildBytesAsync(Guid entry)
        {
            return CoRoutine.Wrap<byte[]>(ReadAsyncInternal(entry));
        }

        /// <summary>
        /// The URL's ending picks the format: "x.mtmesh" (in any case) is downloaded as bytes and
        /// read with DeserializeFromBinary, and everything else as text and read with
        /// DeserializeFromXml. While the download runs it yields default(T) each frame, so only the
        /// last yielded value is the object.
        /// </summary>
        public IEnumerator<T> BuildObjectAsync<T>(Guid entry, params object[] args)
        {
            var url = GetUrl(entry);

            if (url.CaseInsensitiveEndsWith(".mtmesh"))
            {
                var download = DownloadBinaryAsync(url);

                var iterator = new CoRoutine(download.AsIEnumerator());

                while (iterator.Pump())
                {
                    yield return default(T);
                }

                // ReturnValue is cast through object because the download result comes back
                // untyped.
                using (var stream = new System.IO.MemoryStream((byte[]) (object) iterator.ReturnValue))
                {
                    yield return _serializationManager.DeserializeFromBinary<T>(stream);
                }
            }
            else
            {
                var download = DownloadTextAsync(url);

                var iterator = new CoRoutine(download.AsIEnumerator());

                while (iterator.Pump())
                {
                    yield return default(T);
                }

                Assert.IsType<string>(iterator.ReturnValue);
                yield return _serializationManager.DeserializeFromXml<T>((string) (object) iterator.ReturnValue);
            }
        }
    }

    /// <summary>
    /// Carries the key of a missing asset, readable through AssetId.
    /// </summary>
    public class MissingAssetException : System.Exception
    {
        public MissingAssetException(Guid assetId)
        {
            AssetId = assetId;
        }

        public Guid AssetId { get; private set; }
    }
}
