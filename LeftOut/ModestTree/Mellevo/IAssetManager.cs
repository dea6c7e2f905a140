using System;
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
    /// <summary>
    /// Loads assets by key and tracks which keys exist.
    /// </summary>
    public interface IAssetManager
        : IDisposable
    {
        /// <summary>
        /// Value is whether the key is available; a missing entry counts as unavailable.
        /// </summary>
        IReadOnlyReactiveDictionary<Guid, bool> AvailableKeys { get; }

        FileSystemEntry GetEntry(string projectPath);
        FileSystemEntry GetEntry(Guid assetKey);

        Task RefreshFileSystem();

        void UnloadUnused();
        void UnloadAll();

        // we return an entry for any key which may eventually exist. If the
        // key does not exist, the caller can test for `GetEntry(key) == null`
        Task<FileSystemEntry> ResolveEntry(Guid assetKey);

        Task<byte[]> ReadBytes(Guid assetKey, CancellationToken cancelToken);
        Task<string> ReadText(Guid assetKey, CancellationToken cancelToken);
        Task<string> GetUrl(Guid assetKey, CancellationToken cancelToken);

        /// <summary>
        /// Dispose the returned handle to release its loader.
        /// </summary>
        AssetHandle<T> Load<T>(Guid assetKey);

        Shader GetShader(string shaderName);
    }
}
