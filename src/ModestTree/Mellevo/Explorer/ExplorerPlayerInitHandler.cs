/*
 * Brings a lesson player up and tears it down. InitPlayer preloads assets, reinitializes the
 * player services in a fixed order, picks the initial state, registers the UI facade for ticking,
 * and waits for command catch-up when connected. It then closes the loading screen and sets
 * IsLoaded. CleanupPlayer clears IsLoaded, shuts down execution once it stops running, stops
 * command processing, unregisters the UI facade, resets the defaults version and finally sets
 * IsCleanedUp. The two reactive flags let observers tell which phase has completed.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ModestTree.Teak.Engine;
    using ModestTree.Util;
    using UniRx;
    using Zenject;


    public class ExplorerPlayerInitHandler : IExplorerPlayerInitHander, IDisposable
    {
        readonly ExplorerLoadingScreenNotifier _explorerLoadingScreenNotifier;
        readonly ExplorerPlayerDeepLinkHandler _explorerPlayerDeepLinkHandler;
        readonly PlayerUiVisibilityController _playerUiVisibilityController;
        readonly ModelExpanderController _modelExpanderController;
        readonly ExplorerSceneController _explorerSceneController;
        readonly SceneInteractionHandler _sceneInteractionHandler;
        readonly ExplorerAssetPreloader _explorerAssetPreloader;
        readonly ExplorerPlayerContext _explorerPlayerContext;
        readonly TeakExecutionManager _teakExecutionManager;
        readonly LessonXapiManager _lessonXapiManager;
        readonly IHighlightManager _highlightManager;
        readonly AvatarHandler _avatarHandlerNonVr;
        readonly TickableManager _tickableManager;
        readonly NavMeshManager _navMeshManager;
        readonly PlayerUiFacade _playerUiFacade;
        readonly ExplorerClient _explorerClient;
        readonly AsyncProcessor _asyncProcessor;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly ModelManager _modelManager;
        readonly PlayerCamera _playerCamera;
        readonly IVoipClient _voipClient;
        readonly SignalBus _signalBus;

        /// <summary>
        /// IsLoaded becomes true only as the last step of InitPlayer, and is set false by
        /// CleanupPlayer and Dispose. IsCleanedUp is set false when InitPlayer starts and true as
        /// the last step of CleanupPlayer.
        /// </summary>
        readonly ReactiveProperty<bool> _isLoaded = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isCleanedUp = new ReactiveProperty<bool>();

        public ExplorerPlayerInitHandler(
            ExplorerLoadingScreenNotifier explorerLoadingScreenNotifier,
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
            AvatarHandler avatarHandlerNonVr,
            TickableManager tickableManager,
            NavMeshManager navMeshManager,
            PlayerUiFacade playerUiFacade,
            ExplorerClient explorerClient,
            AsyncProcessor asyncProcessor,
            SceneManager sceneManager,
            StateManager stateManager,
            ModelManager modelManager,
            PlayerCamera playerCamera,
            IVoipClient voipClient,
            SignalBus signalBus)
        {
            _explorerLoadingScreenNotifier = explorerLoadingScreenNotifier;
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
            _avatarHandlerNonVr = avatarHandlerNonVr;
            _tickableManager = tickableManager;
            _navMeshManager = navMeshManager;
            _playerUiFacade = playerUiFacade;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _modelManager = modelManager;
            _playerCamera = playerCamera;
            _voipClient = voipClient;
            _signalBus = signalBus;
        }


        public void Dispose()
        {
            // Dispose only resets the loaded flag. It does not run CleanupPlayer.
            _isLoaded.Value = false;
        }


        public IReadOnlyReactiveProperty<bool> IsLoaded { get { return _isLoaded; } }
        public IReadOnlyReactiveProperty<bool> IsCleanedUp { get { return _isCleanedUp; } }

        public async Task InitPlayer(
            Guid lessonAssetKey,
            StateId? initialStateIdOverride,
            Dictionary<ModelLoadResult, int> modelLoadResult,
            TeakRuntime runtime,
            PublishData publishData,
            FileManifest projectManifest,
            CancellationToken token)
        {
            _isCleanedUp.Value = false;

            // Set before preloading and before every reinitialize call below. CleanupPlayer resets
            // it to null.
            DefaultsVersion.SetCurrentValue(publishData.DefaultsVersion);

            // State assets are preloaded before assembly references. Because the preloader skips
            // keys it already holds, an assembly reference also used by a state is not loaded
            // twice. Assembly references are always requested as non-sprite.
            await _explorerAssetPreloader.PreloadAllAssets(publishData, token);

            // Preload all Assembly Assets
            foreach (var assembly in runtime.Assemblies)
            {
                foreach(var assetReference in assembly.AssetReferences)
                {
                    await _explorerAssetPreloader.PreloadAsset(assetReference, false, token);
                }
            }

            // Physics auto simulation is turned off here, and nothing in this class turns it back
            // on.
            PhysicsUtil.SetPhysicsAutoSimulateState(false);

            _explorerPlayerContext.Reinitialize(lessonAssetKey, publishData, projectManifest);

            _modelManager.Reinitialize(modelLoadResult);

            _sceneManager.Reinitialize();

            _explorerPlayerDeepLinkHandler.Reinitialize(
                lessonAssetKey, publishData, projectManifest);

            // The runtime is started here, but actions are enabled only later, after the state is
            // set and the UI is initialized.
            _teakExecutionManager.StartPlayer(runtime);

            _highlightManager.Reinitialize();
            _highlightManager.IsSelectionHighlightEnabled = false;

            _modelExpanderController.Reinitialize();

            _stateManager.Reinitialize(publishData);

            // Reinitialize XAPI after ExplorerPlayerContext and StateManager
            _lessonXapiManager.Reinitialize(lessonAssetKey, publishData, projectManifest);

            _sceneInteractionHandler.Reinitialize();

            _avatarHandlerNonVr.Reinitialize(publishData);

            _playerCamera.Reinitialize(publishData);

            _navMeshManager.Reinitialize(publishData);

            // Must be reinit after scene manager; otherwise ui elements are destroyed
            _explorerSceneController.Reinitialize(publishData);


            // Apply master state Scene Object Changes after explorer scene controller to ensure XApiManager is initialized
            _sceneManager.ApplyStateSceneObjectChanges(publishData.MasterStateData);
            // Syncs the scene after the master state changes so the state selection below starts
            // from them.
            _sceneManager.SyncImmediate();
            var stateId = publishData.InitialStateId;

            var missingInitialStateOverride = false;
            // An override is used only if StateManager knows its id. For example, an override
            // missing from StateIds leaves stateId at publishData.InitialStateId and sets the flag
            // that fires a warning toast after the loading screen closes.
            if(initialStateIdOverride != null)
            {
                if (!_stateManager.StateIds.ContainsItem(initialStateIdOverride.Value))
                {
                    missingInitialStateOverride = true;
                }
                else
                {
                    stateId = initialStateIdOverride.Value;
                }
            }

            // The state is set twice: once here before the UI is initialized, and again below
            // after the UI is initialized and actions are enabled. Each time is followed by an
            // immediate scene sync.
            _stateManager.SetState(stateId);

            _sceneManager.SyncImmediate();

            // Scene must be reload-able (as with overrides) for this to properly work
            _tickableManager.Add(_playerUiFacade);
            _tickableManager.AddLate(_playerUiFacade);
            _tickableManager.AddFixed(_playerUiFacade);

            _playerUiVisibilityController.Reinitialize(publishData);

            _playerUiFacade.Initialize();
            _playerUiFacade.InitializeUi(lessonAssetKey, publishData, projectManifest);

            _teakExecutionManager.IsActionsEnabled = true;
            _stateManager.SetState(stateId);
            _sceneManager.SyncImmediate();

            // When connected, command processing is enabled and initialization waits until command
            // catch-up completes. The token is checked only after that wait. When not connected
            // there is no wait, and CanProcessCommands is left as is.
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.CanProcessCommands = true;
                await _asyncProcessor.ProcessAsync(
                    () => _explorerClient.CommandCatchUpCompleted.Value);
                token.ThrowIfCancellationRequested();
            }

            // The loading screen closes and voice is undeafened only after catch-up. CleanupPlayer
            // deafens voice again.
            _explorerLoadingScreenNotifier.CloseLoadScreen();
            _voipClient.Undeafen();

            if(missingInitialStateOverride)
            {
                var toastSignal = new PlayerNotificationSignal(
                    DorriZa.ToastHandler.Types.Warning,
                    "Cannot Load State",
                    "Specified Xplorer State cannot be found. Defaulting to start state.");
                _signalBus.Fire(toastSignal);
            }

            _isLoaded.Value = true;
        }

        public async Task CleanupPlayer()
        {
            // The loaded flag is cleared first, then execution state is cleared. Shutdown waits
            // until the execution manager reports it is no longer executing.
            _isLoaded.Value = false;
            _teakExecutionManager.ClearState();
            await _asyncProcessor.ProcessAsync(
                () => !_teakExecutionManager.IsExecuting);
            _teakExecutionManager.ShutdownPlayer();

            _explorerClient.CanProcessCommands = false;
            _voipClient.Deafen();

            // The facade is unregistered and disposed only when its view was initialized.
            // Otherwise these steps are skipped.
            if (_playerUiFacade.IsViewInitialized.Value)
            {
                _tickableManager.Remove(_playerUiFacade);
                _tickableManager.RemoveLate(_playerUiFacade);
                _tickableManager.RemoveFixed(_playerUiFacade);
                _playerUiFacade.Dispose();
                _playerUiFacade.LateDispose();
            }

            DefaultsVersion.SetCurrentValue(null);

            // Set last, so observers of IsCleanedUp see it only after every teardown step above
            // has run.
            _isCleanedUp.Value = true;
        }
    }
}
