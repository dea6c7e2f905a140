/*
 * Brings an explorer lesson player up from published lesson data and tears it down again.
 * InitPlayer runs with audio paused. It preloads the assets that the publish data and the runtime
 * assemblies reference, reinitializes the scene, state, highlight, avatar and UI subsystems in a
 * fixed order, and applies the master state. It then sets the first state twice, once before and
 * once after enabling actions, and waits for command catch-up when connected to a builder.
 * CleanupPlayer undoes this, and IsLoaded and IsCleanedUp are the shared flags that let other code
 * see where the player is in that cycle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerInitHandler : IExplorerPlayerInitHander, IDisposable
    {
        private readonly ExplorerPlayerDeepLinkHandler _explorerPlayerDeepLinkHandler;
        private readonly PlayerUiVisibilityController _playerUiVisibilityController;
        private readonly ModelExpanderController _modelExpanderController;
        private readonly ExplorerSceneController _explorerSceneController;
        private readonly SceneInteractionHandler _sceneInteractionHandler;
        private readonly ExplorerAssetPreloader _explorerAssetPreloader;
        private readonly ExplorerPlayerContext _explorerPlayerContext;
        private readonly TeakExecutionManager _teakExecutionManager;
        private readonly LessonXapiManager _lessonXapiManager;
        private readonly IHighlightManager _highlightManager;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly AvatarHandler _avatarHandlerNonVr;
        private readonly TickableManager _tickableManager;
        private readonly NavMeshManager _navMeshManager;
        private readonly PlayerUiFacade _playerUiFacade;
        private readonly ExplorerClient _explorerClient;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly ModelManager _modelManager;
        private readonly IVoipClient _voipClient;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Set true only as the last step of a completed InitPlayer, and cleared at the start of
        /// CleanupPlayer and on Dispose, so observers see true only while the player is fully
        /// running.
        /// </summary>
        private readonly ReactiveProperty<bool> _isLoaded = new ReactiveProperty<bool>();
        /// <summary>
        /// Cleared when InitPlayer starts and set only at the very end of CleanupPlayer, so both
        /// flags can be false at once while either method is in progress.
        /// </summary>
        private readonly ReactiveProperty<bool> _isCleanedUp = new ReactiveProperty<bool>();

        public ExplorerPlayerInitHandler(
            ExplorerPlayerDeepLinkHandler explorerPlayerDeepLinkHandler,
            PlayerUiVisibilityController playerUiVisibilityController,
            ModelExpanderController modelExpanderController,
            ExplorerSceneController explorerSceneController,
            SceneInteractionHandler sceneInteractionHandler,
            ExplorerAssetPreloader explorerAssetPreloader,
            ExplorerPlayerContext explorerPlayerContext,
            TeakExecutionManager teakExecutionManager,
            LessonXapiManager lessonXapiManager,
            IHighlightManager highlightManager,
            ProductSceneSettings sceneSettings,
            AvatarHandler avatarHandlerNonVr,
            TickableManager tickableManager,
            NavMeshManager navMeshManager,
            PlayerUiFacade playerUiFacade,
            ExplorerClient explorerClient,
            AsyncProcessor asyncProcessor,
            SceneManager sceneManager,
            StateManager stateManager,
            ModelManager modelManager,
            IVoipClient voipClient,
            SignalBus signalBus)
        {
            _explorerPlayerDeepLinkHandler = explorerPlayerDeepLinkHandler;
            _playerUiVisibilityController = playerUiVisibilityController;
            _modelExpanderController = modelExpanderController;
            _explorerSceneController = explorerSceneController;
            _sceneInteractionHandler = sceneInteractionHandler;
            _explorerAssetPreloader = explorerAssetPreloader;
            _explorerPlayerContext = explorerPlayerContext;
            _teakExecutionManager = teakExecutionManager;
            _lessonXapiManager = lessonXapiManager;
            _highlightManager = highlightManager;
            _sceneSettings = sceneSettings;
            _avatarHandlerNonVr = avatarHandlerNonVr;
            _tickableManager = tickableManager;
            _navMeshManager = navMeshManager;
            _playerUiFacade = playerUiFacade;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _modelManager = modelManager;
            _voipClient = voipClient;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Only lowers IsLoaded; none of the CleanupPlayer teardown runs here.
        /// </summary>
        public void Dispose()
        {
            _isLoaded.Value = false;
        }

        public IReadOnlyReactiveProperty<bool> IsLoaded
        {
            get { return _isLoaded; }
        }

        public IReadOnlyReactiveProperty<bool> IsCleanedUp
        {
            get { return _isCleanedUp; }
        }

        /// <summary>
        /// If token is cancelled, an await throws part way through, leaving AudioListener paused,
        /// IsLoaded false and the subsystems partly reinitialized; nothing in this method undoes
        /// those steps.
        /// </summary>
        public async Task InitPlayer(
            Guid lessonAssetKey,
            StateId? initialStateIdOverride,
            Dictionary<ModelLoadResult, int> modelLoadResult,
            TeakRuntime runtime,
            PublishData publishData,
            FileManifest projectManifest,
            CancellationToken token)
        {
            // Audio stays muted through preloading and both SyncImmediate passes and is resumed
            // only on the path that reaches the end.
            AudioListener.pause = true;
            _isCleanedUp.Value = false;

            // Becomes the global value before preloading and reinitialization run, and stays set
            // until CleanupPlayer resets it to null.
            DefaultsVersion.SetCurrentValue(publishData.DefaultsVersion);

            // Preload all assets for phase one
            await _explorerAssetPreloader.PreloadAllAssets(publishData, token);

            // Runtime assembly assets go through the same preloader, with images loaded as
            // textures rather than sprites; keys already preloaded from the publish data are
            // skipped by the preloader's cache.
            foreach (var assembly in runtime.Assemblies)
            {
                foreach (var asset in assembly.AssetReferences)
                {
                    await _explorerAssetPreloader.PreloadAsset(asset, false, token);
                }
            }

            // Physics usage that causes heavy processor usage when the player in motion
            PhysicsUtil.SetPhysicsAutoSimulateState(false);

            // We do these preparations early to avoid touching objects that aren't initialized yet
            _explorerPlayerContext.Reinitialize(lessonAssetKey, publishData, projectManifest);
            _modelManager.Reinitialize(modelLoadResult);
            _sceneManager.Reinitialize(publishData);
            _sceneManager.IsPreviewPlayer = _sceneSettings.IsChildProcess;
            _explorerPlayerDeepLinkHandler.Reinitialize(lessonAssetKey, publishData, projectManifest);
            // The runtime starts before highlights, states and UI are reinitialized, but its
            // actions stay disabled until IsActionsEnabled is set after the UI exists.
            _teakExecutionManager.StartPlayer(runtime);
            _highlightManager.Reinitialize();
            _highlightManager.IsSelectionHighlightEnabled = false; // No selection highlight on builder yet
            _modelExpanderController.Reinitialize();
            _stateManager.Reinitialize(publishData);
            _lessonXapiManager.Reinitialize(lessonAssetKey, publishData, projectManifest);
            _sceneInteractionHandler.Reinitialize();

            // VR avatars will be loaded after init, non-vr must be part of it to no cause static pose hiccups
            _avatarHandlerNonVr.Reinitialize(publishData); // Only init non-vr
            _navMeshManager.Reinitialize(publishData);
            _explorerSceneController.Reinitialize(publishData);

            // Apply any initial changes from the master state
            // Onward state transitions as well as sync happens normally through the UpdateRoutine
            _sceneManager.ApplyStateSceneObjectChanges(publishData.MasterStateData);
            // Pushes the master state's changes to the scene at once rather than on a later
            // update, so the first SetState below starts from them.
            _sceneManager.SyncImmediate();

            // Get initial state id
            var initialStateId = publishData.InitialStateId;
            // Only recorded here; the error toast is fired near the end, after the UI has been
            // initialized.
            var missingInitialStateOverride = false;

            // Example: an override naming a state that is not in StateIds leaves initialStateId at
            // publishData.InitialStateId and sets the flag, while a null override never touches
            // the flag.
            if (initialStateIdOverride.HasValue)
            {
                if (!_stateManager.StateIds.ContainsItem(initialStateIdOverride.Value))
                {
                    // Default to initial from publish
                    missingInitialStateOverride = true;
                }
                else
                {
                    initialStateId = initialStateIdOverride.Value;
                }
            }

            // Set very first state
            _stateManager.SetState(initialStateId, true, true);
            _sceneManager.SyncImmediate();

            // Initialize UI
            {
                // Registered for regular, late and fixed ticks; CleanupPlayer removes all three,
                // but only when the facade's view reports initialized.
                _tickableManager.Add(_playerUiFacade);
                _tickableManager.AddLate(_playerUiFacade);
                _tickableManager.AddFixed(_playerUiFacade);

                // We need to reinitialize PlayerUiVisibilityController before the facade because
                // the initial state on the publish data might determine a different value than the default
                _playerUiVisibilityController.Reinitialize(publishData);

                _playerUiFacade.Initialize();
                _playerUiFacade.InitializeUi(lessonAssetKey, publishData, projectManifest);
            }


            _teakExecutionManager.IsActionsEnabled = true;

            // Enforce the state once more (again, could be overidden by initial actions on master state)
            _stateManager.SetState(initialStateId, true, true);
            _sceneManager.SyncImmediate();

            // If we are connected to the builder as an explorer client
            // then wait until we sync up
            if (_explorerClient.IsConnected.Value)
            {
                // Enabled before waiting so the client can work through pending commands; the poll
                // ends once CommandCatchUpCompleted is true, and cancellation is then checked once
                // more.
                _explorerClient.CanProcessCommands = true;
                // Wait for synchronization
                await _asyncProcessor.ProcessAsync(
                    () => _explorerClient.CommandCatchUpCompleted.Value);
                token.ThrowIfCancellationRequested();
            }

            // Re-enable voip connection
            _voipClient.Undeafen();

            if (missingInitialStateOverride)
            {
                var signal = new PlayerNotificationSignal(
                    ToastHandler.Types.Error, "Cannot Load State", "Specified Xplorer State cannot be found. Defaulting to start state.");
                _signalBus.Fire(signal);
            }

            // Raised before audio resumes, and only after every await has completed without
            // cancellation.
            _isLoaded.Value = true;
            AudioListener.pause = false;
        }

        /// <summary>
        /// Tears down in roughly the reverse order of InitPlayer: IsLoaded drops, runtime state is
        /// cleared and polled until idle before shutdown, the client stops taking commands, voice
        /// is deafened, the UI facade is unregistered and disposed, and the defaults version is
        /// cleared before IsCleanedUp is raised.
        /// </summary>
        public async Task CleanupPlayer()
        {
            // Lowered first so observers stop treating the player as live before any subsystem is
            // shut down.
            _isLoaded.Value = false;
            _teakExecutionManager.ClearState();
            // Wait until all polling is complete before shutting down the matrix, as that can cause exceptions
            await _asyncProcessor.ProcessAsync(
                () => !_teakExecutionManager.IsExecuting);
            _teakExecutionManager.ShutdownPlayer();

            _explorerClient.CanProcessCommands = false; // Stop processing commands (and allows updating of data)
            _voipClient.Deafen();

            // Clean up UI
            if (_playerUiFacade.IsViewInitialized.Value)
            {
                _tickableManager.Remove(_playerUiFacade);
                _tickableManager.RemoveLate(_playerUiFacade);
                _tickableManager.RemoveFixed(_playerUiFacade);

                // Dispose then LateDispose, the teardown counterpart of the Initialize and
                // InitializeUi pair in InitPlayer.
                _playerUiFacade.Dispose();
                _playerUiFacade.LateDispose();
            }

            DefaultsVersion.SetCurrentValue(null);

            _isCleanedUp.Value = true;
        }
    }
}
