/*
 * Sets up the XR side of the frontend. Initialize subscribes to the controller's menu button and
 * the loading-screen signal, applies the skybox, starts XR when required, selected or preferred in
 * saved settings, and spawns the lights prefab. The first time a loading screen is hidden, the
 * menu is shown and placed. Each menu-button press recenters the menu and any visible keyboard.
 * Dispose destroys the lights and removes the signal-bus subscription before the base disposal
 * releases the Rx subscription.
 */
using Zenject;
using System;
using ModestTree.Common;
using UnityEngine;
using ModestTree.Dalrelor;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class XrFrontendHandler : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerXrControllerHandler _controllerHandler;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly ExplorerXrManager _manager;
        private readonly IMgInputManager _inputManager;
        private readonly IInstantiator _instantiator;
        private readonly XrMenuHandler _menuHandler;
        private readonly XrKeyboard _keyboard;
        private readonly SignalBus _signalBus;
        private readonly Settings _settings;

        private GameObject _frontendLights;
        /// <summary>
        /// Starts true so the first loading-screen hide shows the menu; it is never reset, so later
        /// hides do nothing.
        /// </summary>
        private bool _showingLoading = true;

        public XrFrontendHandler(
            ExplorerXrControllerHandler controllerHandler,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            ExplorerXrManager manager,
            IMgInputManager inputManager,
            IInstantiator instantiator,
            XrMenuHandler menuHandler,
            XrKeyboard keyboard,
            SignalBus signalBus,
            Settings settings)
        {
            _controllerHandler = controllerHandler;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _manager = manager;
            _inputManager = inputManager;
            _instantiator = instantiator;
            _menuHandler = menuHandler;
            _keyboard = keyboard;
            _signalBus = signalBus;
            _settings = settings;
        }

        public void Initialize()
        {
            _controllerHandler.OnDisplayMenuStream
                .Subscribe(OnMenuButtonPressed)
                .AddTo(this);

            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);

            RenderSettings.skybox = _settings.Skybox;

            var savedSettings = _savedSettingsHelper.GetSettings();
            // XR starts if any one of these holds: the device requires VR, the project selected
            // VR, or saved settings have both auto-detect and VR preference on. For example,
            // auto-detect on with the preference off, and nothing required or selected, leaves XR
            // off.
            if (_sceneSettings.Devices.IsVrRequired || _sceneSettings.Project.IsVrSelected
                || (savedSettings.Vr.AutoDetectVr && savedSettings.Vr.VrPreference))
            {
                if (_manager.StartXr())
                {
                    Log.Info("Frontend - XR Started");
                    // On a successful start the XR origin is reset to the world origin with no
                    // rotation.
                    _manager.Origin.transform.SetPositionAndRotation(Vector3.zero,
                        Quaternion.Euler(Vector3.zero));
                }
                else
                {
                    // A failed start is only logged; Initialize continues and still spawns the
                    // lights.
                    Log.Error("Frontend - XR failed to start");
                }
            }

            _frontendLights = _instantiator.InstantiatePrefab(_settings.ExplorerLightsPrefab);
        }

        public override void Dispose()
        {
            if (_frontendLights != null)
            {
                UnityEngine.Object.Destroy(_frontendLights);
                _frontendLights = null;
            }

            // The signal-bus subscription was not added to the collector, so it has to be removed
            // here explicitly.
            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);
            base.Dispose();
        }

        private void OnMenuButtonPressed()
        {
            _menuHandler.RepositionMenu();

            // The keyboard is recentered only while it is on screen, together with the menu.
            if (_keyboard.IsKeyboardVisible)
            {
                _keyboard.RecenterCanvas();
            }
        }

        private void OnShowLoadingScreen(ShowLoadingScreenSignal args)
        {
            // Only a hide signal (Show false) arriving while the flag is still set acts; show
            // signals and later hides are ignored.
            if (!args.Show && _showingLoading)
            {
                _showingLoading = false;
                _menuHandler.Show(true);
                _menuHandler.RepositionMenu();
            }
        }

        /// <summary>
        /// Serialized frontend settings; the XR error-screen installer reuses the same skybox and
        /// lights prefab.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Material Skybox;
            public GameObject ExplorerLightsPrefab;
        }
    }
}
