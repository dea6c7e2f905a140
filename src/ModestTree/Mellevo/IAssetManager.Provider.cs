using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UniRx;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Finds the entries and sources of the loaded manifests and loads assets by key; an asset
    /// provider answers it (see AssetProvider).
    /// </summary>
    public interface IAssetManager
        : IDisposable
    {
        /// <summary>
        /// One value per entry, after the entry's whole manifest is in the lookups.
        /// </summary>
        IObservableRx<FileManifestEntry> OnAddedAvailableEntryStream { get; }
        IObservableRx<FileManifestEntry> OnRemovedAvailableEntryStream { get; }

        IReadOnlyList<FileManifestEntry> AvailableEntries { get; }

        /// <summary>
        /// Reads files outside any loader, e.g. a URL for a tracker file.
        /// </summary>
        AssetRequest DefaultRequest { get; }

        FileManifestSource FindSource(Guid assetKey);
        FileManifestEntry FindEntry(Guid productionKey);
        IEnumerable<FileManifestEntry> FindEntriesBySource(FileManifestSource source);
        IEnumerable<FileManifestEntry> FindEntriesBySource(string projectPath, bool isRelativeToProjectRoot = true);

        /// <summary>
        /// Follows references to the entry that holds the contents; null for an unknown key.
        /// </summary>
        Task<FileManifestEntry> ResolveEntry(Guid assetKey, CancellationToken cancelToken);

        /// <summary>
        /// Handles whose key had no entry look it up again, so entries added since are loaded.
        /// </summary>
        Task RefreshFileSystem();

        /// <summary>
        /// Dispose the returned handle to give its instance back.
        /// </summary>
        AssetHandle<T> Load<T>(Guid assetKey);

        /// <summary>
        /// Unloads the loaders that no handle uses.
        /// </summary>
        void UnloadUnused();

        /// <summary>
        /// Unloads every loader; live handles load again.
        /// </summary>
        void UnloadAll();
    }
}
