/*
 * Builds the error scene for products that both support and require VR. It installs the XR
 * resources and the quit-override handler, binds ErrorScreenFacade from the XR error-screen
 * sub-container, and sets the sleep timeout. Unlike the mixed variant, it has no flat fallback and
 * binds no refresh rate.
 */
using Zenject;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrErrorSceneInstaller : MonoInstaller<ExplorerPlayerXrErrorSceneInstaller>
	{
		[Inject] public ProductSceneSettings SceneSettings;
		
		public override void InstallBindings()
		{
			Assert.That(SceneSettings.Devices.IsVrSupported,
				"Using ExplorerPlayerXrErrorSceneInstaller should have VR supported, use CriticalErrorSceneInstaller instead");

			Assert.That(SceneSettings.Devices.IsVrRequired,
				"Using ExplorerPlayerXrErrorSceneInstaller should have VR required, use ExplorerPlayerMixedErrorSceneInstaller instead");

			MonoInstaller<XrInstaller>.InstallFromResource(Container);
			Installer<ApplicationQuitOverrideHandlerInstaller>.Install(Container);

			Container
				.BindInterfacesAndSelfTo<ErrorScreenFacade>()
				.FromSubContainerResolve()
				.ByInstaller<ExplorerPlayerXrErrorScreenFacadeInstaller>()
				.AsSingle();
			
			InstallVrQualitySettings();
		}
		
		private void InstallVrQualitySettings()
		{
			// Mobile keeps the system sleep setting and other platforms never sleep; the value
			// reaches QualitySettingsManager alone.
			var sleepTimeout = UnityPlatformHelper.IsMobile
				? QualitySettingsManager.SleepTimeout.SystemSetting
				: QualitySettingsManager.SleepTimeout.NeverSleep;

			Container
				.BindInstance(sleepTimeout)
				.WhenInjectedInto<QualitySettingsManager>();
		}
	}
}
