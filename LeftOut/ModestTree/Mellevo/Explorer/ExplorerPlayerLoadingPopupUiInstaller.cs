/*
 * A scriptable-object installer that binds the loading scene loader, copied into every
 * sub-container, and the loading popup controller together with its panel prefab and settings.
 */
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(
        fileName = "LoadingPopupUiInstaller",
        menuName = "Installers/Explorer Player/LoadingPopupUiInstaller")]
    public class ExplorerPlayerLoadingPopupUiInstaller : ScriptableObjectInstaller<ExplorerPlayerLoadingPopupUiInstaller>
    {
        [SerializeField]
        GameObject LoadingPanel = null;

        [SerializeField]
        LoadingPopupController.Settings LoadingScreenSettings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<LoadingSceneLoader>()
                .AsSingle()
                .CopyIntoAllSubContainers();

            Container.BindInterfacesAndSelfTo<LoadingPopupController>()
                .AsSingle();

            // Both the mock UI factory and the settings instance are visible only to
            // LoadingPopupController, so other types cannot resolve them.
            Container.BindUiFactoryMock(LoadingPanel)
                .WhenInjectedInto<LoadingPopupController>();

            Container.BindInstance<LoadingPopupController.Settings>(LoadingScreenSettings)
                .WhenInjectedInto<LoadingPopupController>();
        }
    }
}
