/*
 * Turns loaded model data and publish data into a running non-VR experience and tears it back
 * down. InitPlayer first awaits asset preloading. It then reinitializes the model, scene, ocean,
 * state, menu, interaction, avatar, UI and camera services, applies the watermark rule and sets
 * the initial state. When online, it enables command processing and waits on catch-up. Only then
 * does it close the loading screen, undeafen voice and raise IsLoaded. CleanupPlayer clears
 * IsLoaded, reopens the loading screen, stops command processing and deafens voice, and a later
 * InitPlayer restores each of these.
 */
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerNonVrInitHandler : IExplorerPlayerInitHander
    {
        private readonly ExplorerLoadingScreenNotifier _explorerLoadingScreenNotifier;
        private readonly ExplorerWatermarkHandler _explorerWatermarkHandler;
        private readonly ExplorerSceneController _explorerSceneController;
        private readonly SceneInteractionHandler _sceneInteractionHandler;
        private readonly ExplorerAssetPreloader _explorerAssetPreloader;
        private readonly LoadingPopupController _loadingPopupController;
        private readonly CameraInputHandler _cameraInputHandler;
        private readonly AvatarHandlerNonVr _avatarHandlerNonVr;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly AvatarModelPool _avatarModelPool;
        private readonly ExplorerClient _explorerClient;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ModelExpander _modelExpander;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly ModelManager _modelManager;
        private readonly OceanHandler _oceanHandler;
        private readonly PlayerCamera _playerCamera;
        private readonly IVoipClient _voipClient;
        private readonly PlayerUi _playerUi;
        /// <summary>
        /// Starts false and becomes true only as the last step of InitPlayer, so observers see a
        /// fully set up player.
        /// </summary>
        private readonly ReactiveProperty<bool> _isLoaded = new ReactiveProperty<bool>();

        public ExplorerPlayerNonVrInitHandler(ExplorerLoadingScreenNotifier explorerLoadingScreenNotifier, ExplorerWatermarkHandler explorerWatermarkHandler, ExplorerSceneController explorerSceneController, SceneInteractionHandler sceneInteractionHandler, ExplorerAssetPreloader explorerAssetPreloader, LoadingPopupController loadingPopupController, CameraInputHandler cameraInputHandler, AvatarHandlerNonVr avatarHandlerNonVr, MenuActionHandler menuActionHandler, AvatarModelPool avatarModelPool, ExplorerClient explorerClient, AsyncProcessor asyncProcessor, ModelExpander modelExpander, SceneManager sceneManager, StateManager stateManager, ModelManager modelManager, OceanHandler oceanHandler, PlayerCamera playerCamera, IVoipClient voipClient, PlayerUi playerUi)
        {
            _explorerLoadingScreenNotifier = explorerLoadingScreenNotifier;
            _explorerWatermarkHandler = explorerWatermarkHandler;
            _explorerSceneController = explorerSceneController;
            _sceneInteractionHandler = sceneInteractionHandler;
            _explorerAssetPreloader = explorerAssetPreloader;
            _loadingPopupController = loadingPopupController;
            _cameraInputHandler = cameraInputHandler;
            _avatarHandlerNonVr = avatarHandlerNonVr;
            _menuActionHandler = menuActionHandler;
            _avatarModelPool = avatarModelPool;
            _explorerClient = explorerClient;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _modelExpander = modelExpander;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _modelManager = modelManager;
            _oceanHandler = oceanHandler;
            _playerCamera = playerCamera;
            _voipClient = voipClient;
            _playerUi = playerUi;
        }

        /// <summary>
        /// Dispose only resets the loaded flag. It does not release any of the injected services.
        /// </summary>
        public void Dispose()
        {
            _isLoaded.Value = false;
        }

        public IReadOnlyReactiveProperty<bool> IsLoaded => _isLoaded;

        public async Task InitPlayer(ModelLoadResult modelLoadResult, PublishData publishData)
        {
            // Preloading runs before any service is touched. If it throws, nothing below runs, the
            // loading screen stays open and IsLoaded stays false.
            await _explorerAssetPreloader.PreloadAllAssets(publishData);

            // Model, scene and ocean are rebuilt from the model load result. The remaining
            // services take the publish data or its camera data.
            _modelManager.Reinitialize(modelLoadResult);
            _sceneManager.Reinitialize(modelLoadResult);
            _oceanHandler.Reinitialize(modelLoadResult);
            _modelExpander.Reinitialize();
            _explorerSceneController.Reinitialize(publishData);
            _stateManager.Reinitialize(publishData);
            _menuActionHandler.Reinitialize(publishData);
            _sceneInteractionHandler.Reinitialize();
            _avatarModelPool.Reinitialize(publishData);
            _avatarHandlerNonVr.Reinitialize(publishData);
            _playerUi.BuildUi(publishData);
            _playerCamera.Reinitialize(publishData.CameraData);
            _cameraInputHandler.Reinitialize(publishData.CameraData);

            // The watermark is added only when the publish data is not flagged as licensed.
            if (!publishData.Liscensed)
            {
                _explorerWatermarkHandler.ShowWatermark();
            }

            // The initial state is set only after every service above has been reinitialized.
            _stateManager.SetState(publishData.InitialStateId);

            // Commands are allowed only after the initial state is set, and the wait on the
            // catch-up value is skipped entirely when offline.
            if (_explorerClient.IsOnline)
            {
                _explorerClient.CanProcessCommands = true;
                await _asyncProcessor.ProcessAsync(() =>
                                                   {
                                                       return !_explorerClient.CommandCatchUpCompletedStream.Value;
                                                   });
            }

            // These steps run only after the online wait, or right away offline. IsLoaded is
            // raised after voice is undeafened.
            _explorerLoadingScreenNotifier.CloseLoadScreen();
            _loadingPopupController.SetForceShowLoadingScreen(false);
            _voipClient.Undeafen();
            _isLoaded.Value = true;
        }

        public void CleanupPlayer()
        {
            // The flag drops first, so observers learn the player is unloaded before the loading
            // screen opens and commands stop.
            _isLoaded.Value = false;
            _explorerLoadingScreenNotifier.OpenLoadScreen();
            _loadingPopupController.SetForceShowLoadingScreen(true);
            _explorerClient.CanProcessCommands = false;
            _voipClient.Deafen();
        }
    }
}
