/*
 * Installs the loading popup. It declares the loading-screen signal for every subcontainer and
 * binds a popup controller built from a mock panel prefab under the given root. It also makes
 * LoadingSceneLoader available in all subcontainers.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingPopupInstaller : MonoInstaller
    {
        [SerializeField]
        GameObject _root = null;

        public override void InstallBindings()
        {
            Container.DeclareSignal<ShowLoadingScreenSignal>().CopyIntoAllSubContainers();

            var loadingScreenPrefab =
                UiImporterInstaller.TryLoadMockPrefab("LoadingPanel");
            // Without the prefab only the signal is bound, so neither the controller nor
            // LoadingSceneLoader can be resolved.
            if (loadingScreenPrefab == null)
            {
                Log.Warn(
                    "Could not find loading panel prefab in resources folder!  LoadingSceneLoader will not work");
                return;
            }

            Container.BindUiFactoryMock(loadingScreenPrefab)
                     .WhenInjectedInto<LoadingPopupController>();

            Container.BindInterfacesAndSelfTo<LoadingPopupController>().AsSingle()
                .WithArguments(_root);

            Container.Bind<LoadingSceneLoader>().AsSingle()
                .CopyIntoAllSubContainers();
        }
    }
}
