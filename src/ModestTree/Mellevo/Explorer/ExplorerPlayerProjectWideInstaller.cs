/*
 * Sets up application-wide state for the explorer player: profiling names, frame pacing and screen
 * sleep. It then installs the global installers, error handling, the signal bus and the signals
 * that every scene can use. Product-specific global installers are found at run time and installed
 * into the same project container.
 */
using ModestTree.Common;
using ModestTree.Profiling;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(
    fileName = "ExplorerPlayerProjectWideInstaller", menuName = "Installers/Explorer Player/ProjectWideInstaller"
)]
public class ExplorerPlayerProjectWideInstaller : ScriptableObjectInstaller<ExplorerPlayerProjectWideInstaller>
{
    public override void InstallBindings()
    {
        // Called first, so the profiling names are set before the rest of the bindings are
        // installed.
        InstallMtProfiling();

        // With vSync off, targetFrameRate caps rendering at 60 frames per second instead of
        // following the display refresh.
        QualitySettings.vSyncCount = 0;

        Application.targetFrameRate = 60;

        // Mobile screens are kept awake, while other platforms follow the system setting.
        Screen.sleepTimeout = UnityPlatformHelper.IsMobile
            ? SleepTimeout.NeverSleep
            : SleepTimeout.SystemSetting;

        ExplorerPlayerLoadingPopupUiInstaller.InstallFromResource(Container);

        //Signalr
        ExplorerSignalrInstaller.Install(Container);

        ExplorerPlayerGlobalInstaller.InstallFromResource(Container);

        CommonGlobalInstaller.InstallFromResource(Container);

        UnityUtilInstaller.InstallFromResource(Container);

        Container.Bind<ICriticalSceneBinder>().To<CriticalErrorSceneBinder>().AsSingle();
        Container.BindInterfacesAndSelfTo<CriticalErrorHandler>().AsSingle();

        //generic bindings
        ProductSceneSettingsInstaller.Install(Container);
        SignalBusInstaller.Install(Container);
        Container.BindInterfacesAndSelfTo<NullLocalizer>().AsSingle();
        Container.BindInterfacesAndSelfTo<SignalManager>().AsSingle();

        foreach (var installer in InstallerUtils.FindAllInstallableGlobalInstallersForCurrentProduct())
        {
            // These installers are not created by the container, so they are injected before
            // InstallBindings runs.
            Container.Inject(installer);
            installer.InstallBindings();
        }

        Container.DeclareSignal<InternetConnectionChangedSignal>();
        Container.DeclareSignal<ApplicationWantsToQuitSignal>();
        Container.DeclareSignal<ShowLoadingScreenSignal>();
        Container.DeclareSignal<LoadCriticalErrorSignal>();
    }

        private void InstallMtProfiling()
        {
            MtProfilingInstaller.Install();

            // Joins the product name and build version, so profiler output from different builds
            // is named apart.
            var appName = $"{Application.productName}_{BuildVersionHelper.VersionInfo}";

            MtProfiler.SetApplicationName(appName);
            MtMetricsRecorder.SetApplicationName(appName);
        }
    }
}
