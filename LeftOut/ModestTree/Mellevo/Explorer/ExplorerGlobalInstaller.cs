/*
 * Provides the global bindings: the color scheme settings, the VR skybox override textures and the
 * multiplayer stack. The textures are pushed into a static on VrHeadsetHandler. The multiplayer
 * facade is built inside its own subcontainer by SubInstaller and created eagerly. The outer
 * container then exposes only ExplorerClient and IVoipClient, both read from the facade, so the
 * subcontainer's other bindings stay hidden.
 */
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "GlobalInstaller", menuName = "Installers/Explorer/GlobalInstaller")]
    public class ExplorerGlobalInstaller : ScriptableObjectInstaller
    {
        public ColorSchemeManager.Settings ColorSchemeSettings;

        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInstance(ColorSchemeSettings);

            // This static call runs while bindings are installed, not when anything is resolved,
            // so the textures are set every time this installer runs.
            VrHeadsetHandler.SetSkyboxOverrideTextures(
                _settings.VrSkyboxFront, _settings.VrSkyboxBack, _settings.VrSkyboxLeft,
                _settings.VrSkyboxRight, _settings.VrSkyboxTop, _settings.VrSkyboxBottom);


            // NonLazy forces the facade, and with it the subcontainer, to be built at container
            // startup even if nothing requests it.
            Container.BindInterfacesAndSelfTo<ExplorerMultiplayerFacade>()
                .FromSubContainerResolve().ByInstaller<SubInstaller>().AsSingle().NonLazy();

            // FromResolveGetter resolves the facade and reads the property; AsSingle keeps that
            // one result for every request.
            Container.Bind<ExplorerClient>()
                .FromResolveGetter<ExplorerMultiplayerFacade>(wrapper => wrapper.ExplorerClient)
                .AsSingle();

            Container.Bind<IVoipClient>()
                .FromResolveGetter<ExplorerMultiplayerFacade>(wrapper => wrapper.VoipClient)
                .AsSingle();
        }

        private class SubInstaller : Installer<SubInstaller>
        {
            public override void InstallBindings()
            {
                // The facade must be bound inside the subcontainer itself, because
                // FromSubContainerResolve looks it up there.
                Container.Bind<ExplorerMultiplayerFacade>().AsSingle();
                Container.BindInterfacesAndSelfTo<ExplorerClient>().AsSingle();
                Container.BindFactory<string, ExplorerUser, ExplorerUser.Factory>().AsSingle();

                PortalHelperInstaller.Install(Container);
                AsyncProcessorInstaller.Install(Container);
                DissonanceInstaller.Install(Container);
            }
        }

        [System.Serializable]
        public class Settings
        {
            public Texture2D VrSkyboxFront;
            public Texture2D VrSkyboxBack;
            public Texture2D VrSkyboxLeft;
            public Texture2D VrSkyboxRight;
            public Texture2D VrSkyboxTop;
            public Texture2D VrSkyboxBottom;
        }
    }
}
