/*
 * Gives callers one entry point to an explorer player. The loaded and cleaned-up states come from
 * the init handler, and the state manager and signal bus are passed through unchanged. InitPlayer
 * forwards every argument, including the cancellation token, to the init handler and returns its
 * task; CleanupPlayer awaits the handler's cleanup. A nested placeholder factory lets Zenject
 * create the facade.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using UniRx;
using Zenject;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFacade : Kernel
    {
        readonly IExplorerPlayerInitHander _explorerPlayerInitHandler;
        readonly ProductSceneSettings _sceneSettings;
        readonly StateManager _stateManager;
        readonly SignalBus _signalBus;

        public ExplorerPlayerFacade(
            IExplorerPlayerInitHander explorerPlayerInitHandler,
            ProductSceneSettings sceneSettings,
            StateManager stateManager,
            SignalBus signalBus)
        {
            _explorerPlayerInitHandler = explorerPlayerInitHandler;
            _stateManager = stateManager;
            _sceneSettings = sceneSettings;
            _signalBus = signalBus;
        }

        /// <summary>
        /// This is a read-only reactive view of the handler's loaded flag, so subscribers see its
        /// changes as they happen.
        /// </summary>
        public IReadOnlyReactiveProperty<bool> IsLoaded
        {
            get
            {
                return _explorerPlayerInitHandler.IsLoaded;
            }
        }

        public IReadOnlyReactiveProperty<bool> IsCleanedUp
        {
            get
            {
                return _explorerPlayerInitHandler.IsCleanedUp;
            }
        }

        public StateManager StateManager
        {
            get { return _stateManager; }
        }

        public SignalBus SignalBus
        {
            get { return _signalBus; }
        }

        public Task InitPlayer(
            Guid lessonAssetKey, StateId? initialStateIdOverride, Dictionary<ModelLoadResult, int> modelLoadResults,
            TeakRuntime runtime, PublishData publishData, FileManifest projectManifest, CancellationToken token)
        {
            // No work is done here, so exceptions and cancellation surface straight from the
            // handler's task.
            return _explorerPlayerInitHandler.InitPlayer(lessonAssetKey, initialStateIdOverride,
                modelLoadResults, runtime, publishData, projectManifest, token);
        }

        public async Task CleanupPlayer()
        {
            await _explorerPlayerInitHandler.CleanupPlayer();
        }

        /// <summary>
        /// The factory is an empty placeholder; what it builds depends on how the container binds
        /// it.
        /// </summary>
        public class Factory : PlaceholderFactory<ExplorerPlayerFacade>
        {
        }
    }
}
