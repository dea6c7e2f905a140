/*
 * Contract for loading and unloading a player. InitPlayer is awaited with a lesson key, an
 * optional starting-state override, a map from model load result to int, the runtime, publish
 * data, manifest and a cancellation token. CleanupPlayer is its counterpart, and two reactive
 * flags report the loaded and cleaned-up status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public interface IExplorerPlayerInitHander
    {
        IReadOnlyReactiveProperty<bool> IsLoaded { get; }
        IReadOnlyReactiveProperty<bool> IsCleanedUp { get; }

        Task InitPlayer(Guid lessonAssetKey, StateId? initialStateIdOverride, Dictionary<ModelLoadResult, int> modelLoadResults, TeakRuntime runtime, PublishData publishData, FileManifest projectManifest, CancellationToken token);
        Task CleanupPlayer();
    }
}
