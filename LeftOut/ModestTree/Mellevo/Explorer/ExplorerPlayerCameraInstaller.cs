/*
 * Sets up the explorer player's camera and its input. A Camera instantiated from the prefab in
 * Settings is handed only to PlayerCamera, and the MtCameraInstaller asset adds its own bindings
 * to the same container. Input providers for freelook, mouse-wheel zoom and mouse delta follow,
 * along with the touch orbit state and its settings. Factories for 1D and 2D on-screen joysticks
 * come next, then the soft-controller input provider and CameraInputHandler.
 */
using System;
using ModestTree.Util;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerCameraInstaller", menuName = "Installers/Explorer/CameraInstaller")]
    public class ExplorerPlayerCameraInstaller : ScriptableObjectInstaller<ExplorerPlayerCameraInstaller>
    {
        /// <summary>
        /// Assigned on the installer asset; it must be set before InstallBindings runs, since the
        /// prefab and orbit settings are read from it directly.
        /// </summary>
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            // The binding has no scope, so each injection instantiates the prefab again.
            // PlayerCamera is single and is the only allowed target, which keeps this to one
            // camera.
            Container.Bind<UnityEngine.Camera>()
                .FromComponentInNewPrefab(_settings.MainCameraPrefab)
                .WhenInjectedInto<PlayerCamera>();

            // BindInterfacesAndSelfTo makes PlayerCamera resolvable by its own type and by every
            // interface it implements, so Zenject lifecycle interfaces it implements are picked
            // up.
            Container.BindInterfacesAndSelfTo<PlayerCamera>().AsSingle();

            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(Container);

            Container.Bind<CameraFreelookMovementState.IInputProvider>()
                .To<CameraFreelookMovementState.InputProviderUnity>()
                .AsSingle();

            Container.Bind<CameraMouseWheelZoomState.IInputProvider>()
                .To<ExplorerCameraZoomInputProvider>()
                .AsSingle();

            Container.Bind<IMouseDeltaProvider>()
                .To<MouseDeltaProviderMgui>()
                .AsSingle();

            Container.Bind<TouchCameraOrbitState>()
                .AsSingle();

            // Binds the serialized orbit settings instance itself, so every consumer of
            // TouchCameraOrbitState.Settings sees the values edited on this asset.
            Container.BindInstance(_settings.CamOrbitSettings)
                .AsSingle();

            // Each factory's Create takes a RectTransform and passes it to the new joystick.
            Container.BindFactory<RectTransform, Mobile1dJoyStick, Mobile1dJoyStick.Factory>();
            Container.BindFactory<RectTransform, Mobile2dJoyStick, Mobile2dJoyStick.Factory>();

            // The 2D joystick builds its UI from a named template, while the 1D one uses the mock
            // GameObject from Settings. The WhenInjectedInto conditions keep the two UI factory
            // bindings from clashing.
            Container.BindUiFactory("MobileJoystick@MobileJoystick2D")
                .WhenInjectedInto<Mobile2dJoyStick>();

            Container.BindUiFactoryMock(_settings.Joystick1dUiMock)
                .WhenInjectedInto<Mobile1dJoyStick>();

            Container.BindInterfacesAndSelfTo<SoftControllerCameraInputProvider>().AsSingle();

            Container.BindInterfacesAndSelfTo<CameraInputHandler>().AsSingle();
        }

        [Serializable]
        public class Settings
        {
            public GameObject JoystickUiMock;
            public GameObject Joystick1dUiMock;
            public UnityEngine.Camera MainCameraPrefab;
            public TouchCameraOrbitState.Settings CamOrbitSettings;
        }
    }
}
