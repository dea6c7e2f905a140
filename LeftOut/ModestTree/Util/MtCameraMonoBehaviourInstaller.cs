/*
 * Wires the orbit camera into the container. The scene's serialized Camera goes only to MtCamera.
 * Input providers and the mouse-driven state changers are bound as singles. The serialized camera
 * type goes only to MtCameraMonoBehaviourStateChanger.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class MtCameraMonoBehaviourInstaller : MonoInstaller<MtCameraMonoBehaviourInstaller>
    {
        [SerializeField]
        [InjectOptional]
        Camera _camera = null;

        [SerializeField]
        [InjectOptional]
        MtCameraTypes _cameraType;

        public override void InstallBindings()
        {
            // The condition means only MtCamera receives this Camera instance, so other Camera
            // requests in the container are not satisfied by it.
            Container.Bind<Camera>().FromInstance(_camera).WhenInjectedInto<MtCamera>();
            Container.BindInterfacesAndSelfTo<MtCamera>().AsCached();

            // Installs the MtCameraInstaller asset loaded from a resource path, so its settings
            // bindings exist alongside the ones below.
            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(Container);

            Container.Bind<CameraMouseWheelZoomState.IInputProvider>().To<CameraMouseWheelZoomState.InputProviderUnity>().AsSingle();
            Container.Bind<IMouseDeltaProvider>().To<MouseDeltaProviderUnity>().AsSingle();

            Container.Bind<CameraFreelookMovementState.IInputProvider>().To<CameraFreelookMovementState.InputProviderUnity>().AsSingle();

            Container.BindInterfacesTo<MouseOrbitCameraStateChanger>().AsSingle();
            // Each changer is bound twice, once for its interfaces and once for its concrete type,
            // so it can be resolved either way.
            Container.Bind<MouseOrbitCameraStateChanger>().AsSingle();

            Container.BindInterfacesTo<MouseFreeFlightAndOrbitCameraStateChanger>().AsSingle();
            Container.Bind<MouseFreeFlightAndOrbitCameraStateChanger>().AsSingle();

            Container.BindInterfacesTo<MouseFreeFlightCameraStateChanger>().AsSingle();
            Container.Bind<MouseFreeFlightCameraStateChanger>().AsSingle();

            Container.BindInterfacesTo<MtCameraMonoBehaviourStateChanger>().AsSingle();
            // Hands the inspector-chosen camera type only to this changer.
            Container.BindInstance(_cameraType).WhenInjectedInto<MtCameraMonoBehaviourStateChanger>();
        }
    }
}
