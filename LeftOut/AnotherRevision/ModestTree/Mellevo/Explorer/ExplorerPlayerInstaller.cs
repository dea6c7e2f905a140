/*
 * Registers the explorer player's services in a Zenject container: error handling, loading screen
 * notification, deep links, hotkeys, asset preloading, avatars, common popups, undo, xAPI, video
 * players, the player UI and UI factories. Most of these are bound as singles together with their
 * interfaces, so Zenject can drive interface hooks such as IInitializable. The xAPI transport
 * depends on the platform: the Unity protocol on WebGL and the HTTP protocol everywhere else.
 */
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.Profiling;
using ModestTree.Xapi;
using ModestTree.Xapi.Http;
using ModestTree.Xapi.Unity;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerInstaller : Installer<ExplorerPlayerInstaller>
    {
        [Inject]
        public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            // Vsync 1 waits for each screen refresh, and a target of -1 removes the explicit cap.
            // These replace the 0 and 60 set by the project-wide installer.
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;

            Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerLoadingScreenNotifier>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerDeepLinkHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerHotkeyHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerAssetPreloader>().AsSingle();

            AvatarInstaller.InstallFromResource(Container);

            CommonInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<CommonPopupHandler>().AsSingle();

            ExplorerPlayerBaseInstaller.Install(Container);
            ExplorerCoreInstaller.Install(Container);

            PortalHelperInstaller.Install(Container);

            UiImporterInstaller.Install(Container, "Explorer");

            UndoInstaller.Install(Container);

            XapiInstaller.Install(Container);

            if (UnityPlatformHelper.IsWebGL)
            {
                UnityXapiProtocolInstaller.Install(Container);
            }
            else
            {
                HttpXapiProtocolInstaller.Install(Container);
            }

            Container.BindInterfacesAndSelfTo<VideoPlayerManager>().AsSingle();
            // One factory instance builds video player handles from their Data.
            Container.BindFactory<
                VideoPlayerManager.VideoPlayerHandle.Data, VideoPlayerManager.VideoPlayerHandle,
                VideoPlayerManager.VideoPlayerHandle.Factory>().AsSingle();

            // The player UI is installed from a resource into its own sub-container, and only its
            // facade is exposed to this container.
            Container.Bind<PlayerUiFacade>()
                .FromSubContainerResolve().ByMethod(container =>
                    PlayerUiInstaller.InstallFromResource(container)).AsSingle();

            Container.Bind<PlayerUiVisibilityController>().AsSingle();

            Container.BindUiFactory("List", "List@List");
            Container.BindUiFactory("Tree", "Tree@Tree");

            DorriZaInstaller.Install(Container);

            ErrorPopupInstaller.InstallFromResource(Container);
        }
    }
}
