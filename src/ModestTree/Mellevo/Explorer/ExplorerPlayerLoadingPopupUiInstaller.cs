/*
 * Binds the loading popup: a loading scene loader copied into all subcontainers, the popup
 * controller, the panel prefab for the current platform (the WebGL panel on WebGL, the standard
 * one otherwise) and the popup settings. The prefab and settings are bound only for injection into
 * LoadingPopupController.
 */
namespace ModestTree.Mellevo.Explorer
{
    using UnityEngine;
    using Zenject;
    using ModestTree.Util;
    using ModestTree.Mellevo.Explorer;


    [CreateAssetMenu(fileName = "LoadingPopupUiInstaller",
        menuName = "Installers/Explorer Player/LoadingPopupUiInstaller")]
    public class ExplorerPlayerLoadingPopupUiInstaller : ScriptableObjectInstaller<ExplorerPlayerLoadingPopupUiInstaller>
    {
        [SerializeField] GameObject LoadingPanel;
        [SerializeField] GameObject LoadingPanelWebGl;
        [SerializeField] LoadingPopupController.Settings LoadingScreenSettings;

        public override void InstallBindings()
        {
            // This should only be bound in compilation units that require the loading popup to function
            Container.BindInterfacesAndSelfTo<LoadingSceneLoader>().AsSingle().CopyIntoAllSubContainers();

            Container.BindInterfacesAndSelfTo<LoadingPopupController>().AsSingle();
            // Both branches test the same flag, so exactly one panel prefab binding is made.
            if (!UnityPlatformHelper.IsWebGL)
            {
                Container.BindUiFactoryMock(LoadingPanel)
                    .WhenInjectedInto<LoadingPopupController>();
            }
            else if (UnityPlatformHelper.IsWebGL)
            {
                Container.BindUiFactoryMock(LoadingPanelWebGl)
                    .WhenInjectedInto<LoadingPopupController>();
            }

            // Inspector-set settings go only to the popup controller.
            Container.BindInstance(LoadingScreenSettings)
                .WhenInjectedInto<LoadingPopupController>();
        }
    }
}
