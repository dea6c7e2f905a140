/*
 * At startup this logs build and environment info outside the editor, requires an injected target
 * scene name, ensures a settings file exists, registers pinned server domains and public keys, and
 * flags the frontend to check for a version update. It then hands off an async step that shows the
 * loading screen, waits briefly on VR, applies product settings together with the command-line
 * parser and loads the target scene. Zenject calls Construct during injection, before Initialize,
 * so every field is set by then.
 */
using System;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using System.Threading.Tasks;

namespace ModestTree.Common
{
    public class ProductConfigurationRunner : IInitializable
    {
        /// <summary>
        /// Scene to load once settings are applied; null or empty makes Initialize throw.
        /// </summary>
        string _nextScene;
        AsyncProcessor _asyncProcessor;
        ILoadingSceneLoader _sceneLoader;
        ICommandLineParser _commandLineParser;
        IProductSettingsHandler _productSettingsHandler;
        ICriticalSceneBinder _criticalSceneBinder;
        VrSelectionHandler _vrSelectionHandler;
        SavedSettingsHelper _savedSettingsHelper;
        ProductSceneSettings _sceneSettings;
        SignalBus _signalBus;

        [Inject]
        public void Construct(
            string nextScene,
            AsyncProcessor asyncProcessor,
            ILoadingSceneLoader sceneLoader,
            ICommandLineParser commandLineParser,
            IProductSettingsHandler productSettingsHandler,
            ICriticalSceneBinder criticalSceneBinder,
            VrSelectionHandler vrSelectionHandler,
            SavedSettingsHelper savedSettingsHelper,
            ProductSceneSettings sceneSettings,
            SignalBus signalBus)
        {
            _nextScene = nextScene;
            _asyncProcessor = asyncProcessor;
            _sceneLoader = sceneLoader;
            _commandLineParser = commandLineParser;
            _productSettingsHandler = productSettingsHandler;
            _criticalSceneBinder = criticalSceneBinder;
            _vrSelectionHandler = vrSelectionHandler;
            _savedSettingsHelper = savedSettingsHelper;
            _sceneSettings = sceneSettings;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            LogBasicInfo();

            // Checked after logging, so build info is still written when startup stops here.
            if (string.IsNullOrEmpty(_nextScene))
            {
                throw new Exception(
                    "No scene name was given when trying to load out of the settings scene");
            }

            // A base file is created only when none exists; an existing file is left as is.
            if (!_savedSettingsHelper.DoesSettingsFileExist)
            {
                _savedSettingsHelper.CreateBaseSettingsFile();
            }
            // Pinning data is registered before the async step is started below.
            ApiHelper.PopulatePinnedDomains(_sceneSettings.Server.PinnedDomains);
            JsonWebServiceProxy.PinnedCerts.AddRange(_sceneSettings.Server.PinnedPublicKeys);
            _sceneSettings.Frontend.CheckForVersionUpdate = true;
            // The task is passed to the async processor rather than awaited, so Initialize does
            // not wait for the scene load.
            _asyncProcessor.Process(ApplySettingsAndLoadScene(_sceneSettings));
        }

        // Log misc values that don't really belong anywhere else
        void LogBasicInfo()
        {
            // Editor runs skip all three log lines.
            if (!Application.isEditor)
            {
                string productName = Application.productName;
                Log.Info(string.Format("Started '{0}' at UTC '{1}'", productName, DateTime.UtcNow));
                Log.Info(String.Format(
                    "Version: '{0}' (built {1}) ({2})",
                    BuildVersionHelper.VersionInfo,
                    GetBuildTimeDelta(),
                    GetBuildTimeAbsolute()));
                Log.Info(
                    "Environment Info - OS: " + SystemInfo.operatingSystem + ", Unity Version: "
                    + Application.unityVersion);
            }
        }

        string GetBuildTimeDelta()
        {
            // A missing build time yields "??" so every format placeholder still gets a value.
            if (!BuildVersionHelper.BuildTimeUtc.HasValue)
            {
                return "??";
            }

            return DateTimeUtil.FormatPastDateAsRelative(BuildVersionHelper.BuildTimeUtc.Value);
        }

        string GetBuildTimeAbsolute()
        {
            if (!BuildVersionHelper.BuildTimeUtc.HasValue)
            {
                return "??";
            }

            var localTime = BuildVersionHelper.BuildTimeUtc.Value.ToLocalTime();

            // "g" gives the short date and short time in the current culture, after conversion to
            // local time.
            return localTime.ToString("g");
        }

        async Task ApplySettingsAndLoadScene(ProductSceneSettings settings)
        {
            // The splash and loading screen go up first so they cover the VR wait and the settings
            // step.
            _sceneLoader.SetLoadingScreenSplashScreen(true);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            // Give new cameras a chance to spawn
            // need to wait because EnableSettingsCamera makes an XR changes that apparently aren't done until all cameras are destroyed
            // after this SetUseCameraIfVr will disable the new settings camera
            if (UnityPlatformHelper.IsVr)
            {
                // The half-second wait applies only on VR.
                await Awaiters.Seconds(0.5f);
            }

            await _productSettingsHandler.ApplySettings(settings, _commandLineParser);

            // Reached only after ApplySettings completes; if it throws, the exception leaves this
            // method and no scene is loaded.
            LoadNextScene();
        }

        void LoadNextScene()
        {
            _sceneLoader.LoadScene(_nextScene);
        }
    }
}
