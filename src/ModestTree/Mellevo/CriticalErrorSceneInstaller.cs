/*
 * Installs the non-VR critical error scene. It first asserts that VR is neither required nor
 * supported, then installs UI, portal, error popup, quit handling, stats and feedback screen
 * support. It finishes by binding a canvas and the runner that shows the error.
 */
using Zenject;
using UnityEngine;
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class CriticalErrorSceneInstaller : MonoInstaller<CriticalErrorSceneInstaller>
    {
        [Inject] public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            // These checks run before any binding, so a VR-configured scene fails here instead of
            // partly installing.
            Assert.That(!SceneSettings.Devices.IsVrRequired,
                "Using CriticalErrorSceneInstaller should not have VR required, use an XR critical error scene installer instead");
            Assert.That(!SceneSettings.Devices.IsVrSupported,
                "Using CriticalErrorSceneInstaller should not have VR supported, use a mixed critical error scene installer instead");

            UiImporterInstaller.Install(Container, null);
            UiImporterMguiInstaller.Install(Container);

            PortalHelperInstaller.Install(Container);

            ErrorPopupInstaller.InstallFromResource(Container);
            MguiInstaller.InstallFromResource(Container);

            ApplicationQuitOverrideHandlerInstaller.Install(Container);

            StatsScreenInstaller.Install(Container);

            FeedbackScreenInstaller.Install(Container);

            // AsCached shares one canvas instance, which the runner uses for the feedback screen
            // and destroys when disposed.
            Container.Bind<MgCanvas>().FromComponentInNewPrefabResource(
                "StandardBlankCanvas", "CriticalScreenCanvas")
                .AsCached();

            // Binding interfaces lets Zenject call Initialize, which starts the feedback screen
            // flow.
            Container.BindInterfacesAndSelfTo<CriticalErrorRunner>().AsSingle();
        }
    }
}
