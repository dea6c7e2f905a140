/*
 * Installs the bindings for the VR-only player frontend sub-container. It asserts that the scene
 * settings both support and require VR, then pulls in the shared frontend core and Mgui bindings.
 * It registers a factory that builds each view facade in its own sub-container through
 * ExplorerPlayerXrFrontendViewInstaller, and binds the sleep timeout that QualitySettingsManager
 * receives.
 */
using System;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer.PlayerApi;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrFrontendInstaller : Installer<ExplorerPlayerXrFrontendInstaller>
	{
		[NonSerialized]
		[Inject]
		public ProductSceneSettings SceneSettings;

		public override void InstallBindings()
		{
			// Both asserts run before any binding, so a scene set up for optional or no VR stops
			// here instead of getting a half-built XR frontend.
			Assert.That(
				SceneSettings.Devices.IsVrSupported,
				"Using ExplorerPlayerXrFrontendInstaller should have VR supported, use ExplorerPlayerFrontendInstaller instead");

			Assert.That(
				SceneSettings.Devices.IsVrRequired,
				"Using ExplorerPlayerXrFrontendInstaller should have VR required, use ExplorerPlayerMixedFrontendInstaller instead");

			ExplorerPlayerFrontendCoreInstaller.InstallFromResource(Container);

			MguiInstaller.InstallFromResource(Container);

			// Each Create call on this factory builds a fresh sub-container, so every view facade
			// gets its own copy of the XR view bindings.
			Container.BindFactory<ExplorerPlayerFrontendViewFacade, ExplorerPlayerFrontendViewFacade.Factory>()
			         .FromSubContainerResolve()
			         .ByInstaller<ExplorerPlayerXrFrontendViewInstaller>();

			InstallVrQualitySettings();
		}

		private void InstallVrQualitySettings()
		{
			// Mobile platforms get Sleep and all others get NeverSleep; the value is scoped so
			// only QualitySettingsManager receives it.
			var sleepTimeout = UnityPlatformHelper.IsMobile
				? QualitySettingsManager.SleepTimeout.Sleep
				: QualitySettingsManager.SleepTimeout.NeverSleep;
			Container.BindInstance(sleepTimeout).WhenInjectedInto<QualitySettingsManager>();
		}
	}
}
