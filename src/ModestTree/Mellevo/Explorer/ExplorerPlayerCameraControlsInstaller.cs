/*
 * Binds the non-VR camera input layer. That covers key, wheel and mouse-delta providers, the three
 * camera states and their tuning, mobile joystick factories with their UI prefabs, draw-plane
 * controls, the soft-controller input provider and mouse drawing. The tuning comes from a
 * `Settings` object serialized on this asset. `MtCameraInstaller` is also installed into the same
 * container.
 */
using Zenject;
using ModestTree.Util;
using UnityEngine;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerCameraControlsInstaller", menuName = "Installers/Explorer/CameraControlsInstaller")]
    public class ExplorerPlayerCameraControlsInstaller : ScriptableObjectInstaller<ExplorerPlayerCameraControlsInstaller>
    {
        /// <summary>
        /// This must be filled in on the asset, because `InstallBindings` reads its three members
        /// without a check.
        /// </summary>
        [SerializeField]
        private Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<CameraInputHandler>().AsSingle();
            Container.Bind<IKeyInputProvider>().To<KeyInputProviderUnity>().AsSingle();
            Container.Bind<IMouseWheelInputProvider>().To<ExplorerCameraZoomInputProvider>().AsSingle();
            Container.Bind<IMouseDeltaProvider>().To<MouseDeltaProviderMgui>().AsSingle();
            // The three camera states are bound by concrete type only. Each is a single shared
            // instance, and each state receives its own nested `Settings` instance bound just
            // below.
            Container.Bind<NavMeshCameraState>().AsSingle();
            Container.Bind<FreeFlightCameraState>().AsSingle();
            Container.Bind<TouchCameraOrbitState>().AsSingle();
            Container.BindInstance(_settings.FreeFlightCameraState).AsSingle();
            Container.BindInstance(_settings.NavMeshCameraState).AsSingle();
            Container.BindInstance(_settings.CamOrbitSettings).AsSingle();

            // Each factory takes the `RectTransform` a joystick is built under, and every `Create`
            // call makes a new joystick.
            Container.BindFactory<RectTransform, Mobile1dJoyStick, Mobile1dJoyStick.Factory>();
            Container.BindFactory<RectTransform, Mobile2dJoyStick, Mobile2dJoyStick.Factory>();

            // Both joysticks ask for an unnamed UI factory. The `WhenInjectedInto` conditions are
            // what route the 2D prefab to `Mobile2dJoyStick` and the 1D prefab to
            // `Mobile1dJoyStick`.
            Container.BindUiFactory("MobileJoystick@MobileJoystick2D").WhenInjectedInto<Mobile2dJoyStick>();
            Container.BindUiFactory("MobileJoystick@MobileJoystick1D").WhenInjectedInto<Mobile1dJoyStick>();

            Container.BindInterfacesAndSelfTo<DrawPlaneControls>().AsSingle();

            // Bound only for `DrawPlaneControls`, so other types asking for an unnamed UI factory
            // do not get this prefab.
            Container.BindUiFactory("DrawPlaneControls@Controls").WhenInjectedInto<DrawPlaneControls>();

            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(Container);
            Container.BindInterfacesAndSelfTo<SoftControllerCameraInputProvider>().AsSingle();
            Container.BindInterfacesAndSelfTo<MouseDrawHandler>().AsSingle();
        }

        [System.Serializable]
        public class Settings
        {
            public TouchCameraOrbitState.Settings CamOrbitSettings;
            public NavMeshCameraState.Settings NavMeshCameraState;
            public FreeFlightCameraState.Settings FreeFlightCameraState;
        }
    }
}
