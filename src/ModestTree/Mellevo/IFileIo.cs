using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Names the build targets the storage code can be aimed at.
    /// </summary>
    public enum TargetPlatform
    {
        WindowStandalone,
        Webplayer,
        WebGL,
        Android,
        IOS,
    }

    /// <summary>
    /// Storage contract for entries addressed by key or project path. Every async member is a
    /// coroutine that the caller steps to completion; its Current then holds the entry, bytes,
    /// text, URL or timestamp. IsReadOnly tells callers whether the write, move, delete and folder
    /// methods can be used.
    /// </summary>
    public interface IFileIo
    {
        bool IsReadOnly { get; }
        IEnumerator<FileSystemEntry[]> FindAllEntriesAsync();
        IEnumerator<FileSystemEntry> FindEntry(Guid key);
        IEnumerator<FileSystemEntry> FindEntry(string projectPath);
        IEnumerator<AssetBundle> ReadAssetBundleAsync(FileSystemEntry entry);
        IEnumerator<WWW> ReadAssetAsync(FileSystemEntry entry);
        IEnumerator<byte[]> ReadAsync(FileSystemEntry entry);
        IEnumerator<string> ReadTextAsync(FileSystemEntry entry);
        IEnumerator<string> GetUrlAsync(FileSystemEntry entry);
        IEnumerator<Nullable<DateTime>> GetLastModifiedTime(Guid assetKey);

        /// <param name="meta">Optional settings file associated with this project that we also save</param>
        IEnumerator<FileSystemEntry> WriteAsync(FileSystemEntry entry, byte[] value, byte[] meta = null);

        IEnumerator<FileSystemEntry> MoveAsync(FileSystemEntry entry, string projectPath);

        IEnumerator DeleteAsync(FileSystemEntry entry);

        /// <summary>
        /// Synchronous counterpart of GetUrlAsync, for callers that cannot wait on a coroutine.
        /// </summary>
        string GetUrl(FileSystemEntry entry);

        IEnumerator<FileSystemEntry> CreateFolder(string projectPath);
    }
}
