/*
 * Keeps the settings objects of twelve player components in one ScriptableObject asset, created
 * from the Installers/Explorer menu. Its bindings bind each of these objects as an instance, so
 * the matching component can inject the Settings type it needs.
 */
using Zenject;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerSettingsInstaller", menuName = "Installers/Explorer/PlayerSettingsInstaller")]
    public class ExplorerPlayerSettingsInstaller : ScriptableObjectInstaller<ExplorerPlayerSettingsInstaller>
    {
        public ModelExpander.Settings ModelExpander;
        public StandardLocalizer.Settings StandardLocalizer;
        public FocusSelectedHandler.Settings FocusSelectedHandler;
        public AudioHandler.Settings AudioHandler;
        public Mobile2dJoyStick.Settings MobileJoyStick;
        public Mobile1dJoyStick.Settings Mobile1dJoyStick;
        public SoftControllerCameraInputProvider.Settings SoftControllerCameraInputProvider;
        public SkyboxHandler.Settings SkyboxProvider;
        public HighlightManager.Settings HighlightManager;
        public SceneManager.Settings SceneManager;
        public PlayerCamera.Settings PlayerCamera;
        public SceneObjectView.Settings SceneObjectView;

        /// <summary>
        /// Each object is bound by its declared Settings type, not by the field name. A consumer
        /// asks for SkyboxHandler.Settings or Mobile2dJoyStick.Settings, whatever the fields
        /// SkyboxProvider or MobileJoyStick are called. Two fields of the same Settings type would
        /// therefore make that type ambiguous to resolve.
        /// </summary>
        public override void InstallBindings()
        {
            Container.BindInstance(this.ModelExpander);
            Container.BindInstance(this.StandardLocalizer);
            Container.BindInstance(this.FocusSelectedHandler);
            Container.BindInstance(this.AudioHandler);
            Container.BindInstance(this.MobileJoyStick);
            Container.BindInstance(this.Mobile1dJoyStick);
            Container.BindInstance(this.SoftControllerCameraInputProvider);
            Container.BindInstance(this.SkyboxProvider);
            Container.BindInstance(this.HighlightManager);
            Container.BindInstance(this.SceneManager);
            Container.BindInstance(this.PlayerCamera);
            Container.BindInstance(this.SceneObjectView);
        }
    }
}
