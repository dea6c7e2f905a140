/*
 * Builds the error scene for a product where VR is supported but not required, choosing between an
 * XR error screen and a flat one when bindings are installed. InstallBindings first checks the
 * device flags. It then installs the XR resources, the quit signal and the quit-override handler.
 * VR is chosen only when the project selected VR, the launch is not a deep link, and an XR device
 * name is set. Each path binds ErrorScreenFacade from its own sub-container and adds matching
 * QualitySettingsManager bindings.
 */
using Zenject;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerMixedErrorSceneInstaller : MonoInstaller<ExplorerPlayerMixedErrorSceneInstaller>
	{
		[Inject] public ProductSceneSettings SceneSettings;
		
		public override void InstallBindings()
		{
			Assert.That(SceneSettings.Devices.IsVrSupported,
				"Using ExplorerPlayerMixedErrorSceneInstaller should have VR supported, otherwise use CriticalErrorSceneInstaller instead");

			Assert.That(!SceneSettings.Devices.IsVrRequired,
				"Using ExplorerPlayerMixedErrorSceneInstaller should not have VR required, otherwise use ExplorerPlayerXrErrorSceneInstaller instead");

			MonoInstaller<XrInstaller>.InstallFromResource(Container);
			Container.DeclareSignal<ApplicationWantsToQuitSignal>();
			Installer<ApplicationQuitOverrideHandlerInstaller>.Install(Container);

			// Any one failed condition falls back to the flat screen: for example, VR selected
			// with XrDevice set to "None" still gets the non-VR error screen.
			if (SceneSettings.Project.IsVrSelected && !SceneSettings.DeepLink.IsDeepLink && CanInstallVr())
			{
				InstallVr();
				InstallVrQualitySettings();
			}
			else
			{
				InstallNonVr();
				InstallNonVrQualitySettings();
			}
		}
		
		private void InstallNonVr()
		{
			Container
				.BindInterfacesAndSelfTo<ErrorScreenFacade>()
				.FromSubContainerResolve()
				.ByInstaller<ExplorerPlayerErrorScreenFacadeInstaller>()
				.AsSingle();
		}

		private void InstallVr()
		{
			Container
				.BindInterfacesAndSelfTo<ErrorScreenFacade>()
				.FromSubContainerResolve()
				.ByInstaller<ExplorerPlayerXrErrorScreenFacadeInstaller>()
				.AsSingle();
		}

		private void InstallNonVrQualitySettings()
		{
			// The flat error screen alone binds a refresh rate, 30 under the RefreshRate id, and
			// never sleeps; the VR path binds no refresh rate.
			Container
				.BindInstance(30)
				.WithId(nameof(QualitySettingsManager.RefreshRate))
				.WhenInjectedInto<QualitySettingsManager>();

			Container
				.BindInstance(QualitySettingsManager.SleepTimeout.NeverSleep)
				.WhenInjectedInto<QualitySettingsManager>();
		}

		private void InstallVrQualitySettings()
		{
			// Mobile keeps the device's own sleep setting, while other platforms never sleep.
			var sleepTimeout = UnityPlatformHelper.IsMobile
				? QualitySettingsManager.SleepTimeout.SystemSetting
				: QualitySettingsManager.SleepTimeout.NeverSleep;

			Container
				.BindInstance(sleepTimeout)
				.WhenInjectedInto<QualitySettingsManager>();
		}

		private bool CanInstallVr()
		{
			// A null or empty name and the literal "None" both count as no usable XR device.
			return !string.IsNullOrEmpty(SceneSettings.Devices.XrDevice) && SceneSettings.Devices.XrDevice != "None";
		}
	}
}
