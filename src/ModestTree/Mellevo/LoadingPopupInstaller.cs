/*
 * Registers the loading popup services. It runs every installer found under the name
 * LoadingPopupUiInstaller for the current product, injecting each one before calling its bindings.
 * Only when none is found does it bind the serialized default prefab as the UI factory and the
 * default settings, both limited to LoadingPopupController. It then binds the controller and
 * LoadingSceneLoader as singletons, with the loader copied into every sub-container.
 */
using ModestTree.Common;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingPopupInstaller : MonoInstaller
    {
        [SerializeField]
        GameObject DefaultLoadingUiPrefab;

        [SerializeField]
        private LoadingPopupController.Settings DefaultSettings;

        public override void InstallBindings()
        {
            var loadingSceneInstallers = InstallerUtils.FindInstallerByNameForCurrentProduct("LoadingPopupUiInstaller");
            foreach (var installer in loadingSceneInstallers)
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }

            if (loadingSceneInstallers.Length == 0)
            {
                if (DefaultLoadingUiPrefab == null)
                {
                    Log.Warn("Could not find loading panel prefab in resources folder!  LoadingSceneLoader will not work");
                    // Returning here leaves the controller and the loader unbound.
                    return;
                }
                
                Log.Info("Could not find a custom loading panel prefab in resources folder! Installing default loading panel prefab.");
                Container.BindUiFactoryMock(DefaultLoadingUiPrefab).WhenInjectedInto<LoadingPopupController>();

                Container.BindInstance(DefaultSettings).WhenInjectedInto<LoadingPopupController>();
            }

            Container.BindInterfacesAndSelfTo<LoadingPopupController>().AsSingle();
            Container.BindInterfacesAndSelfTo<LoadingSceneLoader>().AsSingle().CopyIntoAllSubContainers();
        }
    }
}
