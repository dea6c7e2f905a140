/*
 * Suspends OpenVR compositor rendering while a loading screen is up and a headset setup is loaded,
 * and resumes it when the screen hides, either at once or after a delay. Loading-screen signals
 * from the SignalBus and VRTK setup load and unload events drive the _isLoading and _headsetLoaded
 * flags, and either flag changing can start or end a suspension. Skybox faces come from static
 * overrides and fall back to the instance's default settings, and they are pushed to the SteamVR
 * compositor on the first load, or before a suspend when the overrides have changed. Initialize
 * subscribes to these events and Dispose unsubscribes.
 */
using System;
using System.Collections;
using UnityEngine;
using Zenject;
using Valve.VR;
using ModestTree.Util;
using ModestTree.Common;
using VRTK;

namespace ModestTree.Mellevo {
    public class VrHeadsetHandler : IInitializable, IDisposable {

        private readonly SignalBus _signalBus;
        private VRTK_SDKManager _vrtk_sdkManager;

        private Settings _VrHeadsetSettings;

        /// <summary>
        /// The overrides are static so they can be set before any handler exists, and
        /// _overridesUpdated marks that they have not yet been pushed to the compositor.
        /// </summary>
        static private Texture2D _overrideSkyboxFront = null;
        static private Texture2D _overrideSkyboxBack = null;
        static private Texture2D _overrideSkyboxLeft = null;
        static private Texture2D _overrideSkyboxRight = null;
        static private Texture2D _overrideSkyboxTop = null;
        static private Texture2D _overrideSkyboxBottom = null;
        static private bool _overridesUpdated = false;

        private CoroutineHost _restoreHost;
        /// <summary>
        /// DateTime.MaxValue while suspended, DateTime.MinValue after resuming, or a future time
        /// when a delayed resume is pending.
        /// </summary>
        private DateTime _restoreTime;

        private bool _headsetLoaded = false;
        /// <summary>
        /// Starts true so the headset stays suspended until the first signal hides the loading
        /// screen.
        /// </summary>
        private bool _isLoading = true;

        private ProductSceneSettings _productSettings;

        //Settings can be set via Zenject

        [Serializable]
        public class Settings{
            public Texture2D DefaultSkyboxFront;
            public Texture2D DefaultSkyboxBack;
            public Texture2D DefaultSkyboxLeft;
            public Texture2D DefaultSkyboxRight;
            public Texture2D DefaultSkyboxTop;
            public Texture2D DefaultSkyboxBottom;
        }

        public VrHeadsetHandler(SignalBus signalBus, Settings VRHeadsetSettings)
        {
           _signalBus = signalBus;
           _VrHeadsetSettings = VRHeadsetSettings;
        }

        public void Initialize()
        {
            _productSettings = ProductSceneSettings.GetSceneSettings();

            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);

            VRTK_SDKManager.StaticLoadedSetupChanged += VRSetupLoaded;
            VRTK_SDKManager.StaticUnloadSetup += VRSetupUnloaded;
        }
        public void Dispose()
        {
            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);

            VRTK_SDKManager.StaticLoadedSetupChanged -= VRSetupLoaded;
            VRTK_SDKManager.StaticUnloadSetup -= VRSetupUnloaded;
        }

        //On Startup we don't want to render to the Headset immediately, so we listen for the 
        //Loading Screen Signal to show, then ending the headset suspension once it hides again.
        public void OnShowLoadingScreen(ShowLoadingScreenSignal args)
        {
            // The loading state is stored even before a headset loads, so VRSetupLoaded can act on
            // it later.
            _isLoading = args.Show;
            if(_headsetLoaded) {
                if(args.Show)
                {
                    BeginHeadsetSuspend();
                } else {
                    EndHeadsetSuspend();
                }
            }
        }

        /// <summary>
        /// Only the first load after an unload applies the skybox and may resume rendering; the
        /// check at the end suspends again on every load event while a loading screen is up.
        /// </summary>
        void VRSetupLoaded(VRTK_SDKManager sender, VRTK_SDKManager.LoadedSetupChangeEventArgs e) {
            if(!_headsetLoaded) {
                ApplySkyboxTextures();

                _headsetLoaded = true;
                if(!_isLoading) {
                    EndHeadsetSuspend();
                }
            }

            if(_isLoading) {
                BeginHeadsetSuspend();
            }
        }

        void VRSetupUnloaded(VRTK_SDKManager sender) {
            // Clearing the flag makes the next load apply the skybox again.
            _headsetLoaded = false;
        }

        //Overrides if needed
        public static void SetSkyboxOverrideTextures(Texture2D[] textures) {
            if(textures == null) {
                _overrideSkyboxFront = null;
                _overrideSkyboxBack = null;
                _overrideSkyboxLeft = null;
                _overrideSkyboxRight = null;
                _overrideSkyboxTop = null;
                _overrideSkyboxBottom = null;
            } else {
                    _overrideSkyboxFront = textures.Length > 0 ? textures[0] : null;
                    _overrideSkyboxBack = textures.Length > 1 ? textures[1] : null;
                    _overrideSkyboxLeft = textures.Length > 2 ? textures[2] : null;
                    _overrideSkyboxRight = textures.Length > 3 ? textures[3] : null;
                    _overrideSkyboxTop = textures.Length > 4 ? textures[4] : null;
                    _overrideSkyboxBottom = textures.Length > 5 ? textures[5] : null;
            }
            _overridesUpdated = true;
        }

        /// <summary>
        /// Omitted faces become null and fall back to the defaults when applied.
        /// </summary>
        public static void SetSkyboxOverrideTextures(Texture2D front = null,
                                                     Texture2D back = null,
                                                     Texture2D left = null,
                                                     Texture2D right = null,
                                                     Texture2D top = null,
                                                     Texture2D bottom = null) {
            _overrideSkyboxFront = front;
            _overrideSkyboxBack = back;
            _overrideSkyboxLeft = left;
            _overrideSkyboxRight = right;
            _overrideSkyboxTop = top;
            _overrideSkyboxBottom = bottom;
            _overridesUpdated = true;
        }

        /// <summary>
        /// Only OpenVR receives textures; Oculus just clears the pending flag, and any other device
        /// leaves it set.
        /// </summary>
        public void ApplySkyboxTextures()
        {
            if(_productSettings.Devices.XrDevice == "OpenVR") {
                SteamVR_Skybox.SetOverride(_overrideSkyboxFront ?? _VrHeadsetSettings.DefaultSkyboxFront,
                                            _overrideSkyboxBack ?? _VrHeadsetSettings.DefaultSkyboxBack,
                                            _overrideSkyboxLeft ?? _VrHeadsetSettings.DefaultSkyboxLeft,
                                            _overrideSkyboxRight ?? _VrHeadsetSettings.DefaultSkyboxRight,
                                            _overrideSkyboxTop ?? _VrHeadsetSettings.DefaultSkyboxTop,
                                            _overrideSkyboxBottom ?? _VrHeadsetSettings.DefaultSkyboxBottom);
                _overridesUpdated = false;
            } else if (_productSettings.Devices.XrDevice == "Oculus") {
                _overridesUpdated = false;
            }
        }

        public void BeginHeadsetSuspend() {
            // MaxValue keeps a pending delayed-resume coroutine waiting until EndHeadsetSuspend
            // runs.
            _restoreTime = DateTime.MaxValue;
            if(_productSettings.Devices.XrDevice == "OpenVR") {
                if(OpenVR.Compositor != null) {
                    if(_overridesUpdated) {
                        ApplySkyboxTextures();
                    }

                    OpenVR.Compositor.SuspendRendering(true);
                }
            }
        }
        public void EndHeadsetSuspend() {
            // MinValue lets any waiting coroutine exit, and destroying the host object stops it as
            // well.
            _restoreTime = DateTime.MinValue;
            if(_productSettings.Devices.XrDevice == "OpenVR") {
                if(OpenVR.Compositor != null) {
                    OpenVR.Compositor.SuspendRendering(false);
                }
            }

            if(_restoreHost != null) {
                UnityEngine.Object.Destroy(_restoreHost.gameObject);
                _restoreHost = null;
            }
        }

        /// <summary>
        /// A timeout of zero or less resumes at once; otherwise repeated calls only move
        /// _restoreTime, and a single host coroutine is started, kept across scene loads. A timeout
        /// of 2 resumes on the first frame about two seconds later.
        /// </summary>
        public void EndHeadsetSuspend(float clearTimeout) {
            if(clearTimeout <= 0f) {
                EndHeadsetSuspend();
                return;
            }

            _restoreTime = DateTime.Now.AddSeconds(clearTimeout);
            if(_restoreHost == null) {
                _restoreHost = new GameObject("VR Headset Suspend").AddComponent<CoroutineHost>();
                UnityEngine.Object.DontDestroyOnLoad(_restoreHost.gameObject);
                _restoreHost.StartCoroutine(EndHeadsetSuspendCoroutine());
            }
        }

        /// <summary>
        /// Checks once per frame; the final EndHeadsetSuspend destroys this coroutine's own host
        /// object.
        /// </summary>
        private IEnumerator EndHeadsetSuspendCoroutine() {
            while(DateTime.Now < _restoreTime) {
                yield return null;
            }

            EndHeadsetSuspend();
        }

        /// <summary>
        /// An empty MonoBehaviour that gives this plain class somewhere to run coroutines.
        /// </summary>
        private class CoroutineHost : MonoBehaviour { }
    }
}
