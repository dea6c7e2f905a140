/*
 * Zenject installer asset for the PC explorer player. It installs the UI toolkit, tools, camera
 * and standalone sub-installers, and binds the player services as singletons. It also instantiates
 * the main panel prefab as the RectTransform with id "RootPanel" and binds mock controllers under
 * separate left and right ids. PlayerDisposeHandler destroys that root panel during late disposal.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using ModestTree.Mellevo.Explorer.PlayerApi;
    using ModestTree.Dalrelor;
    using Zenject;
    using UnityEngine;


    [CreateAssetMenu(
        fileName = "ExplorerPlayerInstaller", menuName = "Installers/Explorer/PlayerInstaller")]
    public class ExplorerPlayerInstaller : ScriptableObjectInstaller<ExplorerPlayerInstaller>
    {
        [SerializeField]
        Settings _settings;


        public override void InstallBindings()
        {
            Log.Info("INSTALLING PC USER INTERFACE");

            MguiInstaller.InstallFromResource(Container);

            Container.Bind<ExplorerPlayerFacade>().AsSingle();
            Container.BindInterfacesAndSelfTo<PlayerDisposeHandler>().AsSingle();

            PcPlayerToolsInstaller.Install(Container);

            ExplorerPlayerCameraInstaller.InstallFromResource(Container);

            ExplorerPlayerStandaloneInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ExplorerStats>().AsSingle();
            Container.BindInterfacesAndSelfTo<AvatarHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerInitHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<HighlightManager>().AsSingle();

            // Instantiates the configured prefab once and binds its RectTransform under the
            // "RootPanel" id, which PlayerDisposeHandler injects.
            Container.Bind<RectTransform>().WithId("RootPanel")
                .FromComponentInNewPrefab(_settings.MainPanelPrefab, "ExplorerPlayerMainPanel").AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerViewport>().AsSingle();

            // AsCached with two distinct ids yields one separate mock instance for each id.
            Container.Bind<ITeakVrController>().WithId("LeftTeakVrController").To<MockTeakVrController>().AsCached();
            Container.Bind<ITeakVrController>().WithId("RightTeakVrController").To<MockTeakVrController>().AsCached();
        }


        public class PlayerDisposeHandler : ILateDisposable
        {
            RectTransform _rootPanel;
            public PlayerDisposeHandler(
                [Inject(Id = "RootPanel")] RectTransform rootPanel)
            {
                _rootPanel = rootPanel;
            }

            /// <summary>
            /// Runs in Zenject's late-dispose pass. It destroys the panel's whole game object and
            /// drops the reference.
            /// </summary>
            public void LateDispose()
            {
                UnityEngine.Object.Destroy(_rootPanel.gameObject);
                _rootPanel = null;
            }
        }


        [Serializable]
        public class Settings
        {
            public MgCanvas MainPanelPrefab;
        }
    }
}
