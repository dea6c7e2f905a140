/*
 * Holds the state of one asset load: the entry asked for, the loader chosen, the handles sharing
 * it, progress flags and any failure. It also gives loaders abstract access to referenced data by
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
namespace ModestTree.Mellevo
{
    public abstract class AssetRequest
    {
        /// <summary>
        /// FileLoaderBase passes this token to LoadImpl and CreateInstanceImpl, so cancelling here
        /// cancels that loader's work.
        /// </summary>
        public readonly CancellationTokenSource CancelSource = new CancellationTokenSource();
        public readonly List<IAssetHandle> Handles = new List<IAssetHandle>();

        public int PendingHandlesCount;
        public FileManifestEntry RequestedEntry { get; internal set; }
        public IAssetLoader Loader { get; internal set; }
        public Exception LoadException { get; internal set; }
        public bool IsLoadedStarted { get; internal set; }
        public bool IsLoadedComplete { get; internal set; }

        public abstract bool IsTracking(Guid referenceKey);
        public abstract IReadOnlyDictionary<string, string> GetHeaders(Guid referenceKey);
        public abstract Task<byte[]> ReadBytes(Guid referenceKey, CancellationToken cancelToken);
        public abstract Task<string> ReadText(Guid referenceKey, CancellationToken cancelToken);
        public abstract Task<string> GetUrl(Guid referenceKey, CancellationToken cancelToken);
        public abstract Task<FileManifestEntry> ResolveEntry(Guid referenceKey, CancellationToken cancelToken);
    }
}
