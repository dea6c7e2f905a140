/*
 * Scene installer for the non-VR explorer runner. It checks that the scene settings ask for no VR,
 * installs the player manager, and binds factories that each build a player or frontend inside a
 * new subcontainer.
 */
using System;
using ModestTree.Common;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerRunnerInstaller : MonoInstaller<ExplorerPlayerRunnerInstaller>
    {
        /// <summary>
        /// Filled by injection rather than by Unity serialization.
        /// </summary>
        [NonSerialized]
        [Inject]
        public ProductSceneSettings SceneSettings;
        public override void InstallBindings()
        {
            // Both asserts run before any binding, so a VR-configured scene fails here instead of
            // installing the flat runner.
            Assert.That(!SceneSettings.Devices.IsVrRequired,
                "ExplorerPlayerRunnerInstaller should not have VR required, use an XR runner installer instead");
            Assert.That(!SceneSettings.Devices.IsVrSupported,
                "ExplorerPlayerRunnerInstaller should not have VR supported, use a mixed runner installer instead");

            ExplorerPlayerManagerInstaller.InstallFromResource(Container);

            // Every Create call builds a fresh subcontainer from ExplorerPlayerSubInstaller and
            // resolves the facade from it.
            Container.BindFactory<ExplorerPlayerFacade, ExplorerPlayerFacade.Factory>()
                .FromSubContainerResolve().ByInstaller<ExplorerPlayerSubInstaller>();

            Container.BindFactory<ExplorerPlayerFrontendFacade, ExplorerPlayerFrontendFacade.Factory>()
                .FromSubContainerResolve().ByInstaller<ExplorerPlayerFrontendInstaller>();
        }

        private class ExplorerPlayerSubInstaller : Installer<ExplorerPlayerSubInstaller>
        {
            public override void InstallBindings()
            {
                ExplorerPlayerInstaller.InstallFromResource(Container);
            }
        }
    }
}
