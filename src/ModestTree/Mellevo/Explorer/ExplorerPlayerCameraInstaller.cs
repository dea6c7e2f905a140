/*
 * Creates the Explorer main camera from a prefab set on this asset and exposes it through a single
 * `PlayerCamera`. The camera binding is only visible to `PlayerCamera`.
 */
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerCameraInstaller", menuName = "Installers/Explorer/CameraInstaller")]
    public class ExplorerPlayerCameraInstaller : ScriptableObjectInstaller<ExplorerPlayerCameraInstaller>
    {
        [SerializeField]
        private Settings _settings = null;

        public override void InstallBindings()
        {
            // `FromComponentInNewPrefab` instantiates the prefab, named
            // `ExplorerPlayerMainCamera`, for each injection. Only the single `PlayerCamera`
            // receives it, so one camera object is created. `MainCameraPrefab` must be set on the
            // asset.
            Container.Bind<Camera>().FromComponentInNewPrefab(_settings.MainCameraPrefab, "ExplorerPlayerMainCamera").WhenInjectedInto<PlayerCamera>();
            Container.BindInterfacesAndSelfTo<PlayerCamera>().AsSingle();
        }

        [System.Serializable]
        public class Settings
        {
            public Camera MainCameraPrefab;
        }
    }
}
