/*
 * Scene installer for the VR-required player. After asserting that VR is both supported and
 * required, it installs the player manager and XR rig bindings from resources. It then registers
 * two factories, one building the player facade in a sub-container filled by
 * ExplorerPlayerXrInstaller and one building the frontend facade through
 * ExplorerPlayerXrFrontendInstaller.
 */
using ModestTree.Common;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrRunnerInstaller : MonoInstaller<ExplorerPlayerXrRunnerInstaller>
	{
		[Inject]
		public ProductSceneSettings SceneSettings;

		public override void InstallBindings()
		{
			Assert.That(
				SceneSettings.Devices.IsVrSupported,
				"ExplorerPlayerXrRunnerInstaller should have VR supported, use ExplorerPlayerRunnerInstaller instead");

			Assert.That(
				SceneSettings.Devices.IsVrRequired,
				"ExplorerPlayerXrRunnerInstaller should have VR required, use ExplorerPlayerMixedRunnerInstaller instead");

			// XrInstaller goes into this scene container, so its ExplorerXrManager, "VrMenuCanvas"
			// and other bindings are inherited by both factory sub-containers.
			ExplorerPlayerManagerInstaller.InstallFromResource(Container);

			XrInstaller.InstallFromResource(Container);

			Container.BindFactory<ExplorerPlayerFacade, ExplorerPlayerFacade.Factory>()
			         .FromSubContainerResolve()
			         .ByInstaller<ExplorerPlayerSubInstaller>();

			Container.BindFactory<ExplorerPlayerFrontendFacade, ExplorerPlayerFrontendFacade.Factory>()
			         .FromSubContainerResolve()
			         .ByInstaller<ExplorerPlayerXrFrontendInstaller>();
		}

		/// <summary>
		/// This wraps the resource-based install in a plain Installer type so that ByInstaller can
		/// accept it.
		/// </summary>
		private class ExplorerPlayerSubInstaller : Installer<ExplorerPlayerSubInstaller>
		{
			public override void InstallBindings()
			{
				ExplorerPlayerXrInstaller.InstallFromResource(Container);
			}
		}
	}
}
