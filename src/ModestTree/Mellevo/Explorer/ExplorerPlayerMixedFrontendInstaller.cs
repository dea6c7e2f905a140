/*
 * Registers the frontend bindings for a player build whose device settings allow VR but do not
 * require it. After checking those settings, it installs two installers loaded from resources,
 * then picks the XR or desktop view installer for the view facade factory from the configured XR
 * device name. Each branch binds its own quality values, limited to injection into
 * QualitySettingsManager.
 */
using System;
using Zenject;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Frontend installer for builds where VR is supported but optional.
    /// </summary>
    public class ExplorerPlayerMixedFrontendInstaller : Installer<ExplorerPlayerMixedFrontendInstaller>
    {
        /// <summary>
        /// NonSerialized keeps Unity from saving this field, which comes only from injection.
        /// </summary>
        [NonSerialized, Inject]
        public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            Assert.That(SceneSettings.Devices.IsVrSupported, "Using ExplorerPlayerMixedFrontendInstaller should have VR supported, otherwise use ExplorerPlayerFrontendInstaller instead");
            // Passing both checks does not force the VR branch, since CanInstallVr looks
            // separately at the XR device name.
            Assert.That(!SceneSettings.Devices.IsVrRequired, "Using ExplorerPlayerMixedFrontendInstaller should not have VR required, otherwise use ExplorerPlayerXrFrontendInstaller instead");

            ScriptableObjectInstaller<ExplorerPlayerFrontendCoreInstaller>.InstallFromResource(Container);
            ScriptableObjectInstaller<MguiInstaller>.InstallFromResource(Container);

            // Both branches bind the same factory type, so only one of headset or desktop view
            // facades is registered here.
            if (CanInstallVr())
            {
                InstallVr();
                InstallVrQualitySettings();
            }
            else
            {
                InstallNonVr();
                // The quality settings follow the chosen branch.
                InstallNonVrQualitySettings();
            }
        }
        
        private void InstallNonVr()
        {
            Container
                .BindFactory<ExplorerPlayerFrontendViewFacade, ExplorerPlayerFrontendViewFacade.Factory>()
                .FromSubContainerResolve()
                .ByInstaller<ExplorerPlayerFrontendViewInstaller>();
        }

        private void InstallVr()
        {
            Container
                .BindFactory<ExplorerPlayerFrontendViewFacade, ExplorerPlayerFrontendViewFacade.Factory>()
                .FromSubContainerResolve()
                .ByInstaller<ExplorerPlayerXrFrontendViewInstaller>();
        }
        
        private void InstallNonVrQualitySettings()
        {
            Container
                .BindInstance(QualitySettingsManager.SleepTimeout.NeverSleep)
                .WhenInjectedInto<QualitySettingsManager>();

            // The id is the RefreshRate member name, so only an injection point tagged with that
            // id receives 30; the VR branch binds no refresh rate.
            var refreshRate = 30;
            
            Container
                .BindInstance(refreshRate)
                .WithId(nameof(QualitySettingsManager.RefreshRate))
                .WhenInjectedInto<QualitySettingsManager>();
        }
        
        private void InstallVrQualitySettings()
        {
            // On mobile the platform's own sleep setting applies, while other VR targets never
            // sleep.
            var sleepTimeout = UnityPlatformHelper.IsMobile
                ? QualitySettingsManager.SleepTimeout.SystemSetting
                : QualitySettingsManager.SleepTimeout.NeverSleep;

            Container
                .BindInstance(sleepTimeout)
                .WhenInjectedInto<QualitySettingsManager>();
        }

        private bool CanInstallVr()
        {
            // A null or empty device name, or the literal "None", selects the desktop path; for
            // example XrDevice "None" returns false.
            return !string.IsNullOrEmpty(SceneSettings.Devices.XrDevice) && SceneSettings.Devices.XrDevice != "None";
        }
    }
}
