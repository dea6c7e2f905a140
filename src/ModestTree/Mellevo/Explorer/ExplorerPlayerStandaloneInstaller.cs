/*
 * Installs the standalone explorer player's services: error handling, loading screen,
 * benchmarking, deep links, hotkeys, asset preloading, UI, undo, video playback and xAPI
 * reporting. The xAPI transport is chosen by platform. The player UI is built in its own
 * subcontainer with only its facade exposed.
 */
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Util;
using ModestTree.Xapi;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerStandaloneInstaller : Installer<ExplorerPlayerStandaloneInstaller>
    {
        [Inject] public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();
            // Binding its interfaces exposes it as IInitializable, which is how its Initialize
            // gets called to set up the catch-up subscription.
            Container.BindInterfacesAndSelfTo<ExplorerLoadingScreenNotifier>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerBenchmarkRunner>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerDeepLinkHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerHotkeyHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerAssetPreloader>().AsSingle();

            AvatarInstaller.InstallFromResource(Container);
            CommonInstaller.Install(Container);
            Container.Bind<ICommonPopupHandler>().To<CommonPopupHandler>().AsSingle();

            ExplorerPlayerBaseInstaller.Install(Container);

            ExplorerCoreInstaller.Install(Container);
            PortalHelperInstaller.Install(Container);

            UiImporterInstaller.Install(Container, "Explorer");
            UiImporterMguiInstaller.Install(Container);

            UndoInstaller.Install(Container);

            //Xapi
            XapiInstaller.Install(Container);

            // WebGL uses the Unity-side xAPI protocol, and every other platform sends xAPI over
            // HTTP.
            if (UnityPlatformHelper.IsWebGL)
                ModestTree.Xapi.Unity.UnityXapiProtocolInstaller.Install(Container);
            else
                ModestTree.Xapi.Http.HttpXapiProtocolInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<VideoPlayerManager>().AsSingle();

            // The six argument types, an asset handle for the loaded video, two GameObjects, two
            // flags and an int, must match VideoPlayerHandle.Factory's parameter list in this
            // order.
            Container.BindFactory
                <AssetHandle<VideoLoadResult>, GameObject, GameObject, bool, bool, int, VideoPlayerManager.VideoPlayerHandle,
                    VideoPlayerManager.VideoPlayerHandle.Factory>().AsSingle();

            // The UI installer's bindings stay in a subcontainer, and only PlayerUiFacade is
            // resolved from it.
            Container.Bind<PlayerUiFacade>().FromSubContainerResolve().ByInstaller<PlayerUiInstaller>().AsSingle();
            Container.Bind<PlayerUiVisibilityController>().AsSingle();
            Container.BindUiFactory("List", "List@List");
            Container.BindUiFactory("Tree", "Tree@Tree");

            DorriZaInstaller.Install(Container);
            ErrorPopupInstaller.InstallFromResource(Container);
        }
    }
}
