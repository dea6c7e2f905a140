/*
 * Keeps the explorer's per-component settings in one ScriptableObject asset, created from the
 * Installers/Explorer menu and edited in the inspector. It binds each settings object into the
 * container as an instance, so each class that asks for its Settings type receives it. The field
 * names only label the entries in the inspector; resolution goes by type.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerCoreSettingsInstaller", menuName = "Installers/Explorer/ExplorerCoreSettingsInstaller")]
    public class ExplorerCoreSettingsInstaller : ScriptableObjectInstaller<ExplorerCoreSettingsInstaller>
    {

        public ModelExpanderController.Settings ModelExpanderController;
        public AudioHandler.Settings AudioHandler;
        public SkyboxHandler.Settings SkyboxProvider;
        public OverlayHighlightManager.Settings OverlayHighlightManager;
        public SinglePassHighlightManager.Settings SinglePassHighlightManager;
        public LegacyHighlightManager.Settings LegacyHighlightManager;
        public CommandBufferHighlightManager.Settings CommandBufferHighlightManager;
        public HighlightManager.Settings HighlightManager;

        public SceneManager.Settings SceneManager;

        public RendererView.Settings RendererView;

        public override void InstallBindings()
        {
            Container.BindInstance(ModelExpanderController);
            Container.BindInstance(AudioHandler);
            // The field named SkyboxProvider holds SkyboxHandler.Settings, so SkyboxHandler is the
            // class that receives it.
            Container.BindInstance(SkyboxProvider);
            Container.BindInstance(OverlayHighlightManager);
            Container.BindInstance(SinglePassHighlightManager);
            Container.BindInstance(LegacyHighlightManager);
            Container.BindInstance(CommandBufferHighlightManager);
            Container.BindInstance(HighlightManager);
            Container.BindInstance(SceneManager);
            Container.BindInstance(RendererView);
        }
    }
}
