/*
 * Installs the runner scene for a product that supports VR but does not require it. After checking
 * those device flags, it installs the player manager resources and binds factories for the player
 * facade and the frontend facade. Each facade is built in its own sub-container. The XR resources
 * are installed last. Inside the player sub-container, the choice between XR and flat play depends
 * on whether the project selected VR.
 */
using Zenject;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerMixedRunnerInstaller : MonoInstaller<ExplorerPlayerMixedRunnerInstaller>
    {
        [Inject] public ProductSceneSettings SceneSettings;
        
        public override void InstallBindings()
        {
            Assert.That(SceneSettings.Devices.IsVrSupported,
                "ExplorerPlayerMixedRunnerInstaller should have VR supported, otherwise use ExplorerPlayerRunnerInstaller instead");

            Assert.That(!SceneSettings.Devices.IsVrRequired,
                "ExplorerPlayerMixedRunnerInstaller should not have VR required, otherwise use ExplorerPlayerXrRunnerInstaller instead");

            ScriptableObjectInstaller<ExplorerPlayerManagerInstaller>.InstallFromResource(Container);
            
            // Each Create on this factory runs ExplorerPlayerSubInstaller in a fresh
            // sub-container, so the XR-or-flat choice is made for every player created.
            Container
                .BindFactory<ExplorerPlayerFacade, ExplorerPlayerFacade.Factory>()
                .FromSubContainerResolve()
                .ByInstaller<ExplorerPlayerSubInstaller>();

            Container
                .BindFactory<ExplorerPlayerFrontendFacade, ExplorerPlayerFrontendFacade.Factory>()
                .FromSubContainerResolve()
                .ByInstaller<ExplorerPlayerMixedFrontendInstaller>();
            
            MonoInstaller<XrInstaller>.InstallFromResource(Container);
        }

        /// <summary>
        /// Runs inside each player sub-container, where SceneSettings is injected from the parent
        /// container.
        /// </summary>
        private class ExplorerPlayerSubInstaller : Installer<ExplorerPlayerSubInstaller>
        {
            [Inject] public ProductSceneSettings SceneSettings;
            
            public override void InstallBindings()
            {
                if (SceneSettings.Project.IsVrSelected)
                {
                    ScriptableObjectInstaller<ExplorerPlayerXrInstaller>.InstallFromResource(Container);
                }
                else
                {
                    // NonLazy makes the flat-play handler come into being with the sub-container
                    // even if nothing resolves it, and only its interfaces are bound.
                    Container.BindInterfacesTo<NonXrPlayerHandler>().AsSingle().NonLazy();
                    ScriptableObjectInstaller<ExplorerPlayerInstaller>.InstallFromResource(Container);
                }
            }
        }
    }
}
