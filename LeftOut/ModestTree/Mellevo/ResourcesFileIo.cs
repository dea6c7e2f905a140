/*
 * Serves project files read-only from Unity Resources. Each file is a TextAsset named by its Guid
 * key under a fixed prefix, and a "filemanifest" asset under the same prefix lists the entries.
 * FindAllEntriesAsync must be run to completion first, because it is the only place that stores
 * the manifest that both FindEntry overloads search. The read methods load a TextAsset
 * synchronously and return its bytes or text through single-step iterators. BuildObjectAsync
 * passes those bytes to the serialization manager's binary deserializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ResourcesFileIo : IFileIo
    {
        readonly SerializationManager _serializationManager;
        readonly string _resourcePathPrefix;
        /// <summary>
        /// This stays null until FindAllEntriesAsyncInternal has been enumerated. The FindEntry
        /// iterators read it when they are first advanced, so advancing them earlier throws
        /// NullReferenceException.
        /// </summary>
        FileManifest _fileManifest;

        public ResourcesFileIo(
            string resourcePathPrefix,
            SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
            _resourcePathPrefix = resourcePathPrefix;
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public string GetUrl(FileSystemEntry entry)
        {
            throw Assert.CreateException();
        }

        public IEnumerator<string> GetUrlAsync(FileSystemEntry entry)
        {
            yield return GetUrl(entry);
        }

        public IEnumerator<DateTime?> GetLastModifiedTime(Guid assetKey)
        {
            yield return null;
        }

        public IEnumerator<FileSystemEntry[]> FindAllEntriesAsync()
        {
            return CoRoutine.Wrap<FileSystemEntry[]>(FindAllEntriesAsyncInternal());
        }

        public IEnumerator<FileSystemEntry> FindEntry(Guid key)
        {
            var target = _fileManifest.Files.FirstOrDefault(cur => cur.Key == key);
            yield return target;
        }

        /// <summary>
        /// Yields the first entry whose ProjectPath satisfies CaseInsensitiveEquals, or null when
        /// no entry does.
        /// </summary>
        public IEnumerator<FileSystemEntry> FindEntry(string projectPath)
        {
            var target = _fileManifest.Files.FirstOrDefault(cur => cur.ProjectPath.CaseInsensitiveEquals(projectPath));
            yield return target;
        }

        /// <summary>
        /// The manifest loads synchronously even though this is an iterator. A missing manifest
        /// fails the assertion, which reports the expected path, before any deserialization runs.
        /// The manifest is stored before the array is yielded, so it is already in place when a
        /// caller receives the result.
        /// </summary>
        IEnumerator FindAllEntriesAsyncInternal()
        {
            var path = UrlUtil.Combine(_resourcePathPrefix, "filemanifest");
            var textAsset = Resources.Load<TextAsset>(path);
            Assert.IsNotNull(textAsset, "Could not find file manifest, expected to find it at '{0}'", path);
            var data = textAsset.text;

            var fileManifest = _serializationManager.DeserializeFromXml<FileManifest>(data);

            Log.Info("HttpFileIo - File manifest opened, contains {0} files total", fileManifest.Files.Count());

            _fileManifest = fileManifest;

            yield return _fileManifest.Files.ToArray();
        }

        public IEnumerator<AssetBundle> ReadAssetBundleAsync(FileSystemEntry file)
        {
            yield return AssetBundle.LoadFromMemory(GetBytes(file));
        }

        string GetText(FileSystemEntry file)
        {
            // Resources.Load returns null for a missing asset, so an unknown key throws
            // NullReferenceException on the next line instead of returning an empty result.
            var resource = Resources.Load<TextAsset>(GetResourcePath(file));

            return resource.text;
        }

        byte[] GetBytes(FileSystemEntry file)
        {
            return GetBytes(file.Key);
        }

        /// <summary>
        /// Binary files are also stored as TextAssets, and bytes gives their raw content without
        /// any text decoding.
        /// </summary>
        byte[] GetBytes(Guid key)
        {
            var resource = Resources.Load<TextAsset>(GetResourcePath(key));

            return resource.bytes;
        }

        public IEnumerator<WWW> ReadAssetAsync(FileSystemEntry file)
        {
            throw Assert.CreateException("TODO");
        }

        public IEnumerator<byte[]> ReadAsync(FileSystemEntry file)
        {
            yield return GetBytes(file);
        }

        public IEnumerator<string> ReadTextAsync(FileSystemEntry file)
        {
            yield return GetText(file);
        }

        public IEnumerator<FileSystemEntry> WriteAsync(FileSystemEntry file, byte[] value, byte[] meta = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<FileSystemEntry> MoveAsync(FileSystemEntry file, string projectPath)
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

        public string GetResourcePath(FileSystemEntry entry)
        {
            return GetResourcePath(entry.Key);
        }

        /// <summary>
        /// The key is formatted with Guid.ToString(), which is the hyphenated 32-hex-digit form, so
        /// resource names must use exactly that form.
        /// </summary>
        public string GetResourcePath(Guid key)
        {
            return UrlUtil.Combine(_resourcePathPrefix, key.ToString());
        }

        public IEnumerator<WWW> BuildAssetAsync(Guid entry)
        {
            throw Assert.CreateException("TODO");
        }

        public IEnumerator<byte[]> BuildBytesAsync(Guid entry)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<T> BuildObjectAsync<T>(Guid entry, params object[] args)
        {
            T result;

            // The stream is disposed right after deserialization, so the result is fully built
            // before it is yielded.
            using (var reader = new MemoryStream(GetBytes(entry)))
            {
                result = _serializationManager.DeserializeFromBinary<T>(reader);
            }

            yield return result;
        }
    }
}
