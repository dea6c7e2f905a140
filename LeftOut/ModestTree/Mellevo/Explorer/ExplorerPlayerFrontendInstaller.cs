/*
 * Builds the explorer player's top-level frontend. Outside the editor on Android, iOS and WSA it
 * first adds a file log stream, and command-line options are parsed once. It then binds the
 * launcher, runner, license helper, quit handling, main scene loader and portal installers. From
 * the scene's device settings it picks a VR, mixed or non-VR frontend. The VR and mixed paths call
 * InstallQaulitySettings for QualitySettingsManager's sleep timeout and refresh rate, while the
 * non-VR path binds fixed values inside InstallNonVr.
 */
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Frontend;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendInstaller : MonoInstaller<ExplorerPlayerFrontendInstaller>
    {
        [SerializeField]
        ExplorerPlayerFrontendHandler.Settings _editorSettings = null;
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            if (!UnityPlatformHelper.IsEditor)
            {
                if (UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos || UnityPlatformHelper.IsWSA)
                {
                    // The log file goes under Application.persistentDataPath, which is writable on
                    // these platforms.
                    Log.AddStream(new LogStreamFile(System.IO.Path.Combine(Application.persistentDataPath, "XplorerLog.txt"), false));
                }
            }

            // Skips parsing when options were already parsed, so installing this again does not
            // parse twice.
            if (!TalsalioCommandLineParser.IsInitialized)
            {
                TalsalioCommandLineParser.ParseArgs<TalsalioCommandLineOptions>();
            }

            // Only ExplorerPlayerFrontendHandler receives these settings. That handler is bound
            // inside the non-VR sub-container, which can still resolve this binding from its
            // parent.
            Container.BindInstance(_editorSettings)
                .WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendLauncher>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerFrontendRunner>()
                .AsSingle();

            Container.BindInterfacesAndSelfTo<LicenseHelper>().AsSingle();

            // Declaring the signal lets ApplicationQuitSignal be fired and subscribed through the
            // SignalBus.
            Container.DeclareSignal<ApplicationQuitSignal>();

            // NonLazy creates the handler's GameObject as soon as the container is built, even
            // though nothing here requests it.
            Container.Bind<ApplicationQuitOverrideHandler>()
                .FromNewComponentOnNewGameObject()
                .WithGameObjectName("ApplicationQuitOverrideHandler")
                .AsSingle().NonLazy();

            ExplorerPlayerMainSceneLoaderInstaller.Install(Container);

            PortalHelperInstaller.Install(Container);

            // The branch below reads these settings once; GetFrameRate and CanInstallVr fetch them
            // again on their own.
            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            Container.DeclareSignal<FrontendProductHandler.FrontendView>();

            // VR required wins over detection; mixed needs both support and a detected device,
            // otherwise plain desktop, whose InstallNonVr binds RefreshRate and SleepTimeout in
            // place of InstallQaulitySettings.
            if (sceneSettings.Devices.IsVrRequired)
            {
                InstallVr();
                InstallQaulitySettings();
            }
            else if (sceneSettings.Devices.IsVrSupported && sceneSettings.Devices.IsVrDetected)
            {
                InstallMixed();
                InstallQaulitySettings();
            }
            else
            {
                InstallNonVr();
            }
        }

        /// <summary>
        /// Binds a fixed refresh rate of 30 and NeverSleep on every platform, mobile included, in
        /// place of the values InstallQaulitySettings would choose.
        /// </summary>
        void InstallNonVr()
        {
            // The facade is resolved from a sub-container built by
            // ExplorerPlayerNonVrFrontendInstaller, which binds NonVrFrontendFacade itself. Only
            // the facade's type and its interfaces reach this container.
            Container.BindInterfacesAndSelfTo<NonVrFrontendFacade>().FromSubContainerResolve().ByInstaller<ExplorerPlayerNonVrFrontendInstaller>().AsSingle();

            Container.BindInstance(30)
               .WithId("RefreshRate")
               .WhenInjectedInto<QualitySettingsManager>();

            Container.BindInstance(QualitySettingsManager.SleepTimeout.NeverSleep)
                .WhenInjectedInto<QualitySettingsManager>();
        }

        /// <summary>
        /// Called on its own when VR is required, or after the non-VR facade from InstallMixed. In
        /// the mixed case both facades end up bound.
        /// </summary>
        void InstallVr()
        {
            Container.BindInterfacesAndSelfTo<VrFrontendFacade>().FromSubContainerResolve().ByInstaller<ExplorerPlayerVrFrontendInstaller>().AsSingle();

            Log.Info("Current Xr Device: '{0}' RefreshRate: {1}", UnityEngine.XR.XRDevice.model, UnityEngine.XR.XRDevice.refreshRate);

            // The listener is optional in Settings, but _settings itself must be assigned for this
            // check to run.
            if (_settings.AudioListener != null)
            {
                // This is to prevent double audio, which we get because the default scene has an audio listener
                _settings.AudioListener.enabled = false;
            }
        }

        /// <summary>
        /// The non-VR facade is bound in every mixed case; VR is added on top only when
        /// CanInstallVr passes.
        /// </summary>
        void InstallMixed()
        {
            Container.BindInterfacesAndSelfTo<NonVrFrontendFacade>().FromSubContainerResolve().ByInstaller<ExplorerPlayerNonVrFrontendInstaller>().AsSingle();

            // Install VR as a sub-container when we need it
            if (CanInstallVr())
            {
                InstallVr();
            }
        }

        /// <summary>
        /// Mobile keeps the system sleep setting, while other platforms never sleep. The refresh
        /// rate comes from GetFrameRate.
        /// </summary>
        void InstallQaulitySettings()
        {
            var sleepTimeout = UnityPlatformHelper.IsMobile
                ? QualitySettingsManager.SleepTimeout.SystemSetting : QualitySettingsManager.SleepTimeout.NeverSleep;

            Container.BindInstance(sleepTimeout)
                .WhenInjectedInto<QualitySettingsManager>();

            Container.BindInstance(GetFrameRate())
                .WithId("RefreshRate")
                .WhenInjectedInto<QualitySettingsManager>();
        }

        /// <summary>
        /// Uses the same VR condition as InstallBindings. The cast truncates the device rate, so
        /// 72.0 gives 72 and 59.94 gives 59, while a reported 0 is replaced by 90.
        /// </summary>
        int GetFrameRate()
        {
            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            if (sceneSettings.Devices.IsVrRequired || (sceneSettings.Devices.IsVrSupported && sceneSettings.Devices.IsVrDetected))
            {
                // For some reason when launching VR right out of the gate - this value says 0
                // But we need at least a value of 30 (fps) in order for us to be able to load our
                // sub-containers.  Setting at a higher value for vr to try to compensate
                if (UnityEngine.XR.XRDevice.refreshRate == 0)
                {
                    return 90;
                }

                return (int)UnityEngine.XR.XRDevice.refreshRate;
            }
            else
            {
                return 30;
            }
        }

        /// <summary>
        /// True only when the scene names an XR device other than the literal "None"; a null or
        /// empty name gives false.
        /// </summary>
        bool CanInstallVr()
        {
            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            return !string.IsNullOrEmpty(sceneSettings.Devices.XrDevice) && sceneSettings.Devices.XrDevice != "None";
        }

        [System.Serializable]
        public class Settings
        {
            public AudioListener AudioListener;
        }
    }
}
