/*
 * Drives startup and teardown of the VR player. Initialize hooks VRTK's static SDK setup events,
 * and those handlers keep a loaded flag and an error string. InitPlayer preloads assets and
 * reinitializes the scene-wide managers with the model and publish data. It then asks VRTK to load
 * an SDK setup, waits on the flag and throws if an error was recorded. After that it builds the
 * UI, sets the initial state and waits for command catch-up when online. Last, it closes the
 * loading screen and sets IsLoaded to true. CleanupPlayer reopens the loading screen, stops
 * command processing and deafens voice. Dispose must run to detach the static handlers.
 */
using System.Threading.Tasks;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerVrInitHandler : IExplorerPlayerInitHander
    {
        readonly ExplorerLoadingScreenNotifier _explorerLoadingScreenNotifier;
        readonly ExplorerWatermarkHandler _explorerWatermarkHandler;
        readonly ExplorerSceneController _explorerSceneController;
        readonly SceneInteractionHandler _sceneInteractionHandler;
        readonly ExplorerAssetPreloader _explorerAssetPreloader;
        readonly LoadingPopupController _loadingPopupController;
        readonly MenuActionHandler _menuActionHandler;
        readonly VrTeleportHandler _vrTeleportHandler;
        readonly AvatarHandlerVr _avatarHandlerVr;
        readonly AvatarModelPool _avatarModelPool;
        readonly AsyncProcessor _asyncProcessor;
        readonly ExplorerClient _explorerClient;
        readonly VrStateManager _vrStateManager;
        readonly ModelExpander _modelExpander;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly ModelManager _modelManager;
        readonly OceanHandler _oceanHandler;
        readonly IVoipClient _voipClient;
        readonly GameObject _contextObject;
        readonly SignalBus _signalBus;
        readonly PlayerUi _playerUi;

        /// <summary>
        /// Set to true only as the last step of a successful InitPlayer, and to false by Dispose.
        /// </summary>
        readonly ReactiveProperty<bool> _isLoaded = new ReactiveProperty<bool>();

        /// <summary>
        /// Written only by the VRTK event handlers below and read by InitPlayer after it requests
        /// an SDK setup.
        /// </summary>
        bool _headsetLoaded;
        string _headsetError;

        public ExplorerPlayerVrInitHandler(
            ExplorerLoadingScreenNotifier explorerLoadingScreenNotifier,
            ExplorerWatermarkHandler explorerWatermarkHandler,
            ExplorerSceneController explorerSceneController,
            SceneInteractionHandler sceneInteractionHandler,
            ExplorerAssetPreloader explorerAssetPreloader,
            LoadingPopupController loadingPopupController,
            MenuActionHandler menuActionHandler,
            VrTeleportHandler vrTeleportHandler,
            AvatarHandlerVr avatarHandlerVr,
            AvatarModelPool avatarModelPool,
            AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient,
            VrStateManager vrStateManager,
            ModelExpander modelExpander,
            SceneManager sceneManager,
            StateManager stateManager,
            ModelManager modelManager,
            OceanHandler oceanHandler,
            IVoipClient voipClient,
            [InjectOptional] GameObject contextObject,
            SignalBus signalBus,
            PlayerUi playerUi)
        {
            _explorerLoadingScreenNotifier = explorerLoadingScreenNotifier;
            _explorerWatermarkHandler = explorerWatermarkHandler;
            _explorerSceneController = explorerSceneController;
            _sceneInteractionHandler = sceneInteractionHandler;
            _explorerAssetPreloader = explorerAssetPreloader;
            _loadingPopupController = loadingPopupController;
            _menuActionHandler = menuActionHandler;
            _vrTeleportHandler = vrTeleportHandler;
            _avatarHandlerVr = avatarHandlerVr;
            _avatarModelPool = avatarModelPool;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _vrStateManager = vrStateManager;
            _modelExpander = modelExpander;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _modelManager = modelManager;
            _oceanHandler = oceanHandler;
            _voipClient = voipClient;
            _contextObject = contextObject;
            _signalBus = signalBus;
            _playerUi = playerUi;
        }

        public void Initialize()
        {
            // These are static events, so the handlers keep this instance referenced until Dispose
            // removes them.
            VRTK.VRTK_SDKManager.StaticLoadedSetupChanged += VrSetupLoaded;
            VRTK.VRTK_SDKManager.StaticUnloadSetup += VrSetupUnloaded;
        }

        public void Dispose()
        {
            VRTK.VRTK_SDKManager.StaticLoadedSetupChanged -= VrSetupLoaded;
            VRTK.VRTK_SDKManager.StaticUnloadSetup -= VrSetupUnloaded;
            _isLoaded.Value = false;
        }

        public IReadOnlyReactiveProperty<bool> IsLoaded
        {
            get
            {
                return _isLoaded;
            }
        }

        public async Task InitPlayer(ModelLoadResult modelLoadResult, PublishData publishData)
        {
            // Preloading is awaited first, so none of the managers below are reinitialized until
            // it completes.
            await _explorerAssetPreloader.PreloadAllAssets(publishData);

            // Managers that need the model load result go first, then those that take publish
            // data. The avatar pool is reinitialized before the VR avatar handler.
            _modelManager.Reinitialize(modelLoadResult);
            _sceneManager.Reinitialize(modelLoadResult);
            _oceanHandler.Reinitialize(modelLoadResult);
            _modelExpander.Reinitialize();
            _explorerSceneController.Reinitialize(publishData);
            _stateManager.Reinitialize(publishData);
            _menuActionHandler.Reinitialize(publishData);
            _sceneInteractionHandler.Reinitialize();
            _avatarModelPool.Reinitialize(publishData);
            _avatarHandlerVr.Reinitialize(publishData);

            // The outcome arrives later through StaticLoadedSetupChanged, which runs
            // VrSetupLoaded.
            VRTK.VRTK_SDKManager.instance.TryLoadSDKSetupFromList(true);
            // Suspends on the async processor with a predicate over _headsetLoaded. VrSetupLoaded
            // sets that flag whether the setup succeeded or failed.
            await _asyncProcessor.ProcessAsync(() => _headsetLoaded);

            // An error is recorded only when the loaded setup is null or invalid. Throwing here
            // means the loading screen is not closed and IsLoaded is not set to true.
            if(!string.IsNullOrEmpty(_headsetError))
            {
                throw Assert.CreateException("Vr was unable to initialize properly: {0}", _headsetError);
            }

            // Teleport and VR state setup run only after the headset check has passed.
            _vrTeleportHandler.Reinitialize(publishData);
            _vrStateManager.Reinitialize();
            _playerUi.BuildUi(publishData);

            // The initial state from the publish data is applied before remote command processing
            // is turned on.
            _stateManager.SetState(publishData.InitialStateId);
            // Offline sessions skip both enabling command processing and the catch-up wait.
            if (_explorerClient.IsOnline)
            {
                _explorerClient.CanProcessCommands = true;
                await _asyncProcessor.ProcessAsync(() => !_explorerClient.CommandCatchUpCompletedStream.Value);
            }

            // Publish data whose Liscensed flag is false gets the watermark.
            if (!publishData.Liscensed)
            {
                _explorerWatermarkHandler.ShowWatermark();
            }

            _explorerLoadingScreenNotifier.CloseLoadScreen();
            _loadingPopupController.SetForceShowLoadingScreen(false);

            // Voice is undeafened just before IsLoaded becomes true, and CleanupPlayer deafens it
            // again.
            _voipClient.Undeafen();
            _isLoaded.Value = true;
        }

        /// <summary>
        /// Reverses the visible effects of InitPlayer and destroys the context object if one was
        /// injected.
        /// </summary>
        public void CleanupPlayer()
        {
            _explorerLoadingScreenNotifier.OpenLoadScreen();
            _loadingPopupController.SetForceShowLoadingScreen(true);
            _explorerClient.CanProcessCommands = false;
            _voipClient.Deafen();

            // The context object is optional, so it is null when no GameObject binding exists.
            if(_contextObject != null)
            {
                Object.Destroy(_contextObject);
            }
        }

        /// <summary>
        /// The error message is kept only for a null or invalid setup, but the loaded flag is set
        /// in every case so InitPlayer's wait ends on failure too.
        /// </summary>
        void VrSetupLoaded(VRTK.VRTK_SDKManager sender, VRTK.VRTK_SDKManager.LoadedSetupChangeEventArgs args)
        {
            if (args.currentSetup == null || !args.currentSetup.isValid)
            {
                _headsetError = args.errorMessage;
            }
            _headsetLoaded = true;
        }

        /// <summary>
        /// Clearing both fields lets the next setup load start without a stale result.
        /// </summary>
        void VrSetupUnloaded(VRTK.VRTK_SDKManager sender)
        {
            _headsetLoaded = false;
            _headsetError = null;
        }
    }
}
