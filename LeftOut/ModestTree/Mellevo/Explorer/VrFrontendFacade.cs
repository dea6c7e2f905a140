/*
 * Shows the VR menu when the loading screen is hidden and a headset setup is loaded, and lets the
 * right controller's menu button reposition it. Loading state comes from loading-screen signals,
 * and headset state comes from the VRTK setup load and unload events. UpdateMenu shows the menu
 * only when not loading, the headset is ready and the launcher is not launching. Controller
 * subscriptions are made per connection into a group that is flushed on disconnect. The signal and
 * static event handlers are removed in Dispose.
 */
using System;
using ModestTree.Util;
using UniRx;
using VRTK;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class VrFrontendFacade : Kernel
    {
        private readonly ExplorerPlayerFrontendLauncher _frontendLauncher;
        private readonly ExplorerPlayerFrontendHandler _frontendHandler;
        private readonly BaseVrMenuHandler _vrMenuHandler;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly VrControllerHandler _rightController;
        private readonly SignalBus _signalBus;

        private bool _isLoading;
        /// <summary>
        /// Both flags start false, so no menu appears until a setup-loaded event arrives.
        /// </summary>
        private bool _headsetInitialized;

        protected readonly CompositeDisposable _disposeGroup = new CompositeDisposable();
        protected readonly DisposeGroup _controllerDisposeGroup = new DisposeGroup();

        public VrFrontendFacade(ExplorerPlayerFrontendLauncher frontendLauncher, ExplorerPlayerFrontendHandler frontendHandler, BaseVrMenuHandler vrMenuHandler, AsyncProcessor asyncProcessor, [Inject(Id = "RightController")] VrControllerHandler rightController, SignalBus signalBus)
        {
            _frontendLauncher = frontendLauncher;
            _frontendHandler = frontendHandler;
            _vrMenuHandler = vrMenuHandler;
            _asyncProcessor = asyncProcessor;
            _rightController = rightController;
            _signalBus = signalBus;
        }

        public override void Initialize()
        {
            _rightController.IsConnectedStream.Subscribe(OnControllerConnected).AddTo(_disposeGroup);
            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);
            // These are static events, so they must be detached in Dispose or this instance stays
            // referenced after disposal.
            VRTK_SDKManager.StaticLoadedSetupChanged += VRSetupLoaded;
            VRTK_SDKManager.StaticUnloadSetup += VRSetupUnloaded;
            base.Initialize();
        }

        public override void Dispose()
        {
            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);
            VRTK_SDKManager.StaticLoadedSetupChanged -= VRSetupLoaded;
            VRTK_SDKManager.StaticUnloadSetup -= VRSetupUnloaded;
            _controllerDisposeGroup.Flush();
            _disposeGroup.Dispose();
            base.Dispose();
        }

        public ExplorerPlayerFrontendHandler FrontendHandler => _frontendHandler;

        private void OnShowLoadingScreen(ShowLoadingScreenSignal args)
        {
            // Only a change triggers a menu update. For example, two hide signals in a row call
            // UpdateMenu once.
            if (_isLoading != args.Show)
            {
                _isLoading = args.Show;
                UpdateMenu();
            }
        }

        private void VRSetupLoaded(VRTK_SDKManager sender, VRTK_SDKManager.LoadedSetupChangeEventArgs e)
        {
            _headsetInitialized = true;
            UpdateMenu();
        }

        private void VRSetupUnloaded(VRTK_SDKManager sender)
        {
            // Unloading does not hide the menu. It only blocks later shows until a setup loads
            // again.
            _headsetInitialized = false;
        }

        /// <summary>
        /// UpdateMenu only ever shows the menu and never hides it, even when loading starts.
        /// </summary>
        private void UpdateMenu()
        {
            if (!_isLoading && _headsetInitialized && !_frontendLauncher.IsLaunching)
            {
                _vrMenuHandler.Show(true);
            }
        }

        private void OnControllerConnected(bool isConnected)
        {
            // On connect the menu press is subscribed into the controller group. On disconnect
            // that group is flushed, which drops the subscription.
            if (isConnected)
            {
                _rightController.MenuPressStream.Subscribe(OnMenuButtonPressed).AddTo(_controllerDisposeGroup);
            }
            else
            {
                _controllerDisposeGroup.Flush();
            }
        }

        private void OnMenuButtonPressed(bool isPressed)
        {
            // Only the press edge (true) acts, and the release is ignored.
            if (!isPressed)
            {
                return;
            }

            _vrMenuHandler.RepositionMenu();
        }
    }
}
