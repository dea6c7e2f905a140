using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Loaded from Resources by the camera installers: the camera's state machine, the shared
    /// navigation states (orbit, pan, free-look snap back) and zoom, with their serialized tuning.
    /// The IMtCamera they move is bound by the installer that loads this one.
    /// </summary>
    [CreateAssetMenu(fileName = "MtCameraInstaller", menuName = "Installers/MtCameraInstaller")]
    public class MtCameraInstaller : ScriptableObjectInstaller<MtCameraInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<MtCameraStateManager>().AsSingle();

            Container.Bind<CameraOrbitState>().AsSingle();
            Container.Bind<CameraPanningState>().AsSingle();
            Container.Bind<CameraFreelookSnapBackState>().AsSingle();
            Container.Bind<CameraZoomUtil>().AsSingle();

            Container.BindInstance(_settings.Orbit).AsSingle();
            Container.BindInstance(_settings.Panning).AsSingle();
            Container.BindInstance(_settings.MouseWheelZoom).AsSingle();
        }

        [Serializable]
        public class Settings
        {
            public CameraOrbitState.Settings Orbit;
            public CameraPanningState.Settings Panning;
            public CameraMouseWheelZoomState.Settings MouseWheelZoom;
        }
    }
}
