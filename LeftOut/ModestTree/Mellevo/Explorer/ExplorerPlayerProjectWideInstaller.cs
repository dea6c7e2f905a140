/*
 * Installs the project-wide bindings for the explorer player: profiling, frame pacing, screen
 * sleep, the loading popup, the global and common installers, critical error handling, product
 * scene settings, the signal bus, a null localizer and the signal manager. Every global installer
 * found for the current product is injected and then installed into this same container. The four
 * signals are declared last, after SignalBusInstaller has run.
 */
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.Profiling;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(
        fileName = "ExplorerPlayerProjectWideInstaller",
        menuName = "Installers/Explorer Player/ProjectWideInstaller")]
    public class ExplorerPlayerProjectWideInstaller : ScriptableObjectInstaller<ExplorerPlayerProjectWideInstaller>
    {
        public override void InstallBindings()
        {
            InstallMtProfiling();

            // This is set to this by default for some reason
            // It would be ideal to get rid of this, in which case we can remove this block and the reset to -1
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;

            // Mobile devices are kept awake; other platforms follow the system setting.
            Screen.sleepTimeout = UnityPlatformHelper.IsMobile
                ? SleepTimeout.NeverSleep
                : SleepTimeout.SystemSetting;

            ExplorerPlayerLoadingPopupUiInstaller.InstallFromResource(Container);
            ExplorerPlayerGlobalInstaller.InstallFromResource(Container);

            CommonGlobalInstaller.InstallFromResource(Container);
            UnityUtilInstaller.InstallFromResource(Container);

            // CriticalErrorSceneBinder backs ICriticalSceneBinder, which the player's critical
            // error handler uses to bind the error scene.
            Container.Bind<ICriticalSceneBinder>().To<CriticalErrorSceneBinder>().AsSingle();
            Container.BindInterfacesAndSelfTo<CriticalErrorHandler>().AsSingle();
            ProductSceneSettingsInstaller.Install(Container);
            SignalBusInstaller.Install(Container);
            Container.BindInterfacesAndSelfTo<NullLocalizer>().AsSingle();
            Container.BindInterfacesAndSelfTo<SignalManager>().AsSingle();

            // Inject must come before InstallBindings so that each installer found has its
            // Container and other injected members set.
            foreach (var installer in InstallerUtils.FindAllInstallableGlobalInstallersForCurrentProduct())
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }

            Container.DeclareSignal<InternetConnectionChangedSignal>();
            Container.DeclareSignal<ApplicationWantsToQuitSignal>();
            Container.DeclareSignal<ShowLoadingScreenSignal>();
            Container.DeclareSignal<LoadCriticalErrorSignal>();
        }

        void InstallMtProfiling()
        {
            MtProfilingInstaller.Install();
            // The name joins the product name and the build version with an underscore, so product
            // X at version 1.2 gives X_1.2. The same name goes to both the profiler and the
            // metrics recorder.
            var applicationName = $"{Application.productName}_{BuildVersionHelper.VersionInfo}";
            MtProfiler.SetApplicationName(applicationName);
            MtMetricsRecorder.SetApplicationName(applicationName);
        }
    }
}
