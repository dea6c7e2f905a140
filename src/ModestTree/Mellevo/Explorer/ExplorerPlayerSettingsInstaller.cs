/*
 * Exposes the joystick, soft-controller and player-camera tuning edited on this asset as container
 * instances. Each field is bound by its own type.
 */
using Zenject;
using ModestTree.Util;
using ModestTree;
using ModestTree.Mellevo;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerSettingsInstaller", menuName = "Installers/Explorer/PlayerSettingsInstaller")]
    public class ExplorerPlayerSettingsInstaller : ScriptableObjectInstaller<ExplorerPlayerSettingsInstaller>
    {
        public Mobile2dJoyStick.Settings MobileJoyStick;
        public Mobile1dJoyStick.Settings Mobile1dJoyStick;
        public SoftControllerCameraInputProvider.Settings SoftControllerCameraInputProvider;
        public PlayerCamera.Settings PlayerCamera;

        /// <summary>
        /// Each instance is bound by its type with no id, so any class that takes one of these
        /// `Settings` types receives the matching field. A field left null on the asset is bound as
        /// null.
        /// </summary>
        public override void InstallBindings()
        {
            Container.BindInstance(MobileJoyStick);
            Container.BindInstance(Mobile1dJoyStick);
            Container.BindInstance(SoftControllerCameraInputProvider);
            Container.BindInstance(PlayerCamera);
        }
    }
}
