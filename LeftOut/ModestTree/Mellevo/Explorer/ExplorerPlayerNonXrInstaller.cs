/*
 * Installs the non-XR explorer player: the MGUI layer, the player facade, PC tools, the camera,
 * the shared explorer player bindings, and the stats, avatar, scene interaction, init, highlight
 * and viewport services. A root panel is created from the settings prefab under the name
 * ExplorerPlayerMainPanel and bound by id. PlayerDisposeHandler destroys that panel's GameObject
 * during late disposal. Left and right VR controller ids are bound to mock controllers, so code
 * that asks for them resolves without VR hardware.
 */
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(
        fileName = "ExplorerPlayerNonXrInstaller'",
        menuName = "Installers/Explorer/PlayerNonXrInstaller'")]
    public class ExplorerPlayerNonXrInstaller : ScriptableObjectInstaller<ExplorerPlayerNonXrInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Log.Info("INSTALLING PC USER INTERFACE");

            MguiInstaller.InstallFromResource(Container);
            Container.Bind<ExplorerPlayerFacade>().AsSingle();
            Container.BindInterfacesAndSelfTo<PlayerDisposeHandler>().AsSingle();

            PcPlayerToolsInstaller.Install(Container);
            ExplorerPlayerCameraInstaller.InstallFromResource(Container);
            // This is where the critical error handler and loading screen notifier shown alongside
            // get bound.
            ExplorerPlayerInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ExplorerStats>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<AvatarHandler>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<SceneInteractionHandler>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerPlayerInitHandler>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<HighlightManager>()
                .AsSingle();

            // FromComponentInNewPrefab instantiates the prefab and binds its RectTransform;
            // _settings and its MainPanelPrefab come from the serialized asset.
            Container
                .Bind<RectTransform>()
                .WithId("RootPanel")
                .FromComponentInNewPrefab(_settings.MainPanelPrefab, "ExplorerPlayerMainPanel")
                .AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerViewport>()
                .AsSingle();

            // AsCached with an id gives each id its own mock instance, which is reused on every
            // request for that id.
            Container.Bind<PlayerApi.ITeakVrController>()
                .WithId("LeftTeakVrController")
                .To<PlayerApi.MockTeakVrController>()
                .AsCached();

            Container.Bind<PlayerApi.ITeakVrController>()
                .WithId("RightTeakVrController")
                .To<PlayerApi.MockTeakVrController>()
                .AsCached();
        }

        public class PlayerDisposeHandler : ILateDisposable
        {
            RectTransform _rootPanel;

            public PlayerDisposeHandler(
                [Inject(Id = "RootPanel")]
                RectTransform rootPanel)
            {
                _rootPanel = rootPanel;
            }

            /// <summary>
            /// This runs in the late dispose phase, after the ordinary Dispose calls, and clears
            /// the field so the destroyed panel is no longer referenced.
            /// </summary>
            public void LateDispose()
            {
                GameObject.Destroy(_rootPanel.gameObject);
                _rootPanel = null;
            }
        }

        [System.Serializable]
        public class Settings
        {
            public MgCanvas MainPanelPrefab;
        }
    }
}
