/*
 * Fills a ProductSceneSettings object at startup from injected build values, saved user settings,
 * static arguments and parsed command-line options. ApplySettings is the single entry point and
 * runs the Apply steps in a fixed order; it awaits license key creation and the API URL step,
 * which may ask the server for the published product version. Most string values are layered
 * through ApplySetting, so a later source overrides an earlier one only when it is non-empty.
 * Several steps write Server.ApiUrl, so their order decides the result, and the deep link step
 * also sets the static ApiHelper.ApiUrl.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UnityEngine;
using Zenject;

using Debug = System.Diagnostics.Debug;

namespace ModestTree.Mellevo
{
    public class ProductSettingsHandler : IProductSettingsHandler
    {
        readonly PortalHelper _portalHelper;
        readonly SavedSettingsHelper _settingsHelper;
        readonly JsonWebServiceProxy _jsonWebServiceProxy;
        readonly CommonStaticArguments _staticArguments;

        readonly MelleVoProduct _product;
        readonly string _publishPlatform;
        readonly bool _isLicenseRequired;
        readonly string _entryPointScene;
        readonly string _frontendScene;

        /// <summary>
        /// Resolved against Application.dataPath; used only when no project path comes from static
        /// arguments or earlier settings.
        /// </summary>
        readonly string _fallbackProjectPath;
        /// <summary>
        /// Used unchanged as the startup project file when neither static arguments nor earlier
        /// settings give one.
        /// </summary>
        readonly string _fallbackLessonPath;

        readonly string _xrDevice;
        readonly bool _isVrRequired;
        readonly bool _isVrSupported;
        readonly bool _isCameraSupported;

        readonly FileSystemSource _fileSource;
        readonly ILicenseKeyCreator _licenseKeyCreator;

        /// <summary>
        /// Zenject resolves parameters marked with an Inject Id from bindings registered under that
        /// id; isLicenseRequired, fileSource and the service parameters have no id and resolve by
        /// type alone. The constructor only stores values, and nothing reads them until
        /// ApplySettings.
        /// </summary>
        public ProductSettingsHandler(
            PortalHelper portalHelper,
            SavedSettingsHelper settingsHelper,
            JsonWebServiceProxy jsonWebServiceProxy,
            CommonStaticArguments staticArguments,
            [Inject(Id = "ProductName")] MelleVoProduct product,
            [Inject(Id = "PublishPlatform")] string publishPlatform,
            bool isLicenseRequired,
            [Inject(Id = "EntryPointScene")] string entryPointScene,
            [Inject(Id = "FrontendScene")] string frontendScene,
            [Inject(Id = "FallbackProjectPath")] string fallbackProjectPath,
            [Inject(Id = "FallbackLessonPath")] string fallbackLessonPath,
            [Inject(Id = "XrDevice")] string xrDevice,
            [Inject(Id = "IsVrRequired")] bool isVrRequired,
            [Inject(Id = "IsVrSupported")] bool isVrSupported,
            [Inject(Id = "IsCameraSupported")] bool isCameraSupported,
            FileSystemSource fileSource,
            ILicenseKeyCreator licenseKeyCreator)
        {
            _portalHelper = portalHelper;
            _settingsHelper = settingsHelper;
            _jsonWebServiceProxy = jsonWebServiceProxy;
            _staticArguments = staticArguments;

            _product = product;
            _publishPlatform = publishPlatform;
            _isLicenseRequired = isLicenseRequired;
            _entryPointScene = entryPointScene;
            _frontendScene = frontendScene;

            _fallbackProjectPath = fallbackProjectPath;
            _fallbackLessonPath = fallbackLessonPath;

            _xrDevice = xrDevice;
            _isVrRequired = isVrRequired;
            _isVrSupported = isVrSupported;
            _isCameraSupported = isCameraSupported;

            _licenseKeyCreator = licenseKeyCreator;

            _fileSource = fileSource;
        }

        public async Task ApplySettings(ProductSceneSettings settings, ICommandLineParser commandLineParser)
        {
            // Runs first so product, platform and scene names are in place before later steps read
            // them; the server version lookup reads ProductInfo.Product.
            ApplyEntryPointSettings(settings);
            ApplyLanguageSettings(settings);

            var options = commandLineParser.Options as CommandLineOptions;

            var staticArgs = _staticArguments;

            // Awaited before the remaining steps, so the created key is on settings before they
            // run, replacing any key set earlier.
            await ApplyLicenseHelperPrivateKey(settings);

            ApplyLoginSettings(settings);
            // Must stay before ApplyDeepLinkSettings, which can overwrite Server.ApiUrl with a URL
            // built from the link host; on WebGL this step returns at once, so the deep link step
            // alone sets the URL.
            await ApplyApiUrlSettings(settings, options);
            ApplyProxySettings(settings);
            ApplyDeviceSettings(settings);
            ApplyDeepLinkSettings(settings, options);

            ApplyProjectAndServerSettings(settings, options, staticArgs);
            ApplyBenchmarkSettings(settings, options);

            // Input mode comes last because the empty case returns early, so any step added after
            // it would be skipped when no mode is given.
            var inputMode = options.InputMode;

            if (string.IsNullOrEmpty(inputMode))
            {
                return;
            }

            // Compared in lower case, so VR, Vr and vr all select VR; an unknown value only logs a
            // warning and leaves IsVrSelected as it was.
            if (inputMode.ToLower() == "vr")
            {
                settings.Project.IsVrSelected = true;
            }
            else if (inputMode.ToLower() == "nonvr")
            {
                settings.Project.IsVrSelected = false;
            }
            else
            {
                Log.Warn("Unhandled command line arg for input mode '{0}'", inputMode);
            }
        }

        /// <summary>
        /// Returns null when no API URL is set or the portal request fails, otherwise the release
        /// from the response. It maps the product, and for the player product also the runtime
        /// platform, to the key the server expects; for example the player on an Android device
        /// that is a standalone headset uses the quest key, and any product not listed uses the
        /// suite key.
        /// </summary>
        async Task<BuildVersionInfo> GetProductVersionOnServer(ProductSceneSettings settings)
        {
            // Make sure this is up to date with the PortalServer upload scripts
            if(string.IsNullOrEmpty(settings.Server.ApiUrl))
            {
                return null;
            }

            var webglProduct = "";
            var product = settings.ProductInfo.Product;

            if (product == MelleVoProduct.XplorerEditor)
            {
                webglProduct = "xplorercreator";
            }
            else if (product == MelleVoProduct.XplorerPlayer)
            {
                if (UnityPlatformHelper.IsStandalone)
                {
                    webglProduct = "xplorerplayerpc";
                }
                else if (UnityPlatformHelper.IsIos)
                {
                    webglProduct = "xplorerplayerios";
                }
                else if (UnityPlatformHelper.IsAndroid)
                {
                    if (UnityPlatformHelper.IsOculusQuest)
                    {
                        webglProduct = "xplorerplayerquest";
                    }
                    else
                    {
                        webglProduct = "xplorerplayerandroid";
                    }
                }
                else
                {
                    webglProduct = "xplorerplayer"; // WebGL
                }
            }
            else if (product == MelleVoProduct.TechCompanion)
            {
                webglProduct = "techcompanion";
            }
            else if (product == MelleVoProduct.Barc)
            {
                webglProduct = "barc";
            }
            else
            {
                // Some WebGL app
                webglProduct = "suite";
            }

            Log.Info("Getting version info on server '" + settings.Server.ApiUrl + "' for product '" + webglProduct + "'");

            // Uses settings.Server.ApiUrl as it stands at call time, which is the URL the API URL
            // step has just settled on.
            var result = await _portalHelper.GetProductVersion(settings.Server.ApiUrl, webglProduct);

            if (!result.Succeeded)
            {
                return null;
            }

            return result.Release;
        }

        async Task ApplyLicenseHelperPrivateKey(ProductSceneSettings settings)
        {
            settings.LicenseHelperPrivateKey =
                await _licenseKeyCreator.CreateLicenseKeyXml(2048);
        }

        void ApplyLoginSettings(ProductSceneSettings settings)
        {
            settings.Server.OfflineMode = _portalHelper.GetOfflineMode();
        }

        /// <summary>
        /// Static and free of instance state, so it works from any CommandLineOptions without a
        /// handler instance. It first resets Launch, Valid and ErrorCode, so results from an
        /// earlier call do not carry over.
        /// </summary>
        internal static void ApplyDeepLinkSettings(ProductSceneSettings settings, CommandLineOptions options)
        {
            settings.DeepLink.IsDeepLink = options.IsDeepLink;
            settings.DeepLink.Host = options.DeepLinkHost;
            settings.DeepLink.Options = options.OptionsDictionary;
            settings.DeepLink.Launch = false;
            settings.DeepLink.Valid = false;
            settings.DeepLink.ErrorCode = DeepLinkErrors.NoError;
            var loginRequired = true;

            // Entered for a deep link, and for every WebGL build outside the editor even without a
            // link, so those builds always take their API URL from here.
            if (settings.DeepLink.IsDeepLink || (UnityPlatformHelper.IsWebGL && !UnityPlatformHelper.IsEditor))
            {
                string apiUrl;
                var hasHost = !string.IsNullOrEmpty(options.DeepLinkHost);
                if (UnityPlatformHelper.IsWebGL)
                {
                    Assert.That(hasHost, "Missing hostname in website URL");
                }

                if (hasHost)
                {
                    // For example, a host value h becomes h joined with api/v1 by UrlUtil.Combine.
                    apiUrl = UrlUtil.Combine(options.DeepLinkHost, "api/v1");
                }
                else
                {
                    apiUrl = string.Empty;
                    settings.DeepLink.ErrorCode = DeepLinkErrors.NoApiUrl;
                    Log.Error("Hostname is empty for anonymous link");
                    settings.DeepLink.Valid = false;
                }

                Log.Info("Setting API url to {0}", apiUrl);
                settings.Server.ApiUrl = apiUrl;
                // Also written to the static ApiHelper.ApiUrl, so code using ApiHelper sees this
                // server, including the empty string when no host was given.
                ApiHelper.ApiUrl = apiUrl;

                string loginString;
                // Only a present loginrequired option changes loginRequired; when it is absent the
                // value stays true, which later selects SharedLink.
                if (options.OptionsDictionary.TryGetValue("loginrequired", out loginString))
                {
                    loginRequired = !loginString.ToLower().Equals("true");
                }
            }

            if (settings.IsXplorer && settings.DeepLink.IsDeepLink)
            {
                settings.DeepLink.Valid = true; // until they are not

                // The link type follows loginRequired, where true gives SharedLink and false gives
                // ProjectLink; a missing sharedlink key instead records NoSharedLink and clears
                // Valid.
                if (settings.DeepLink.Options.ContainsKey("sharedlink"))
                {
                    settings.DeepLink.LinkType = loginRequired ? DeepLinkTypes.SharedLink : DeepLinkTypes.ProjectLink;
                }
                else
                {
                    settings.DeepLink.ErrorCode = DeepLinkErrors.NoSharedLink;
                    Log.Error("Required Key 'sharedLink' not found for URL link");
                    settings.DeepLink.Valid = false;
                }
            }
        }

        void ApplyProjectAndServerSettings(ProductSceneSettings settings, CommandLineOptions options, CommonStaticArguments staticArgs)
        {
            // Static arguments go first, and each empty argument leaves the existing field value
            // in place.
            ApplySetting(ref settings.Project.StartupProjectFile, staticArgs.FileProjectPath);
            ApplySetting(ref settings.Pipeline.ProjectKey, staticArgs.ProjectKey);
            ApplySetting(ref settings.Pipeline.ProjectCommit, staticArgs.ProjectCommit);
            ApplySetting(ref settings.Pipeline.ProjectTempPath, staticArgs.ProjectTempPath);

            ApplySetting(ref settings.Server.AccessToken, options.AuthToken);
            ApplySetting(ref settings.Server.Username, options.Username);
            ApplySetting(ref settings.Server.UserId, options.Username);
            ApplySetting(ref settings.Server.MultiplayerRoomId, options.Room);

            var startupProjectPath = staticArgs.ProjectAbsolutePath;

            // For desktop platforms, check the fallback project path if neither absolute nor fileprojectpath are defined
            // Also, checks if file system path is already set so it is possible to override fallback with fileprojectpath
            // (or by loading up with args)
            if (string.IsNullOrEmpty(startupProjectPath)
                && string.IsNullOrEmpty(settings.Project.FileSystemProjectPath)
                && !string.IsNullOrEmpty(_fallbackProjectPath))
            {
                // Path.Combine returns the fallback unchanged when it is itself absolute;
                // otherwise the path resolves under Application.dataPath.
                startupProjectPath = Path.Combine(Application.dataPath, _fallbackProjectPath);
            }

            // Written only when a path was found, so an existing FileSystemProjectPath survives
            // when there is neither an argument nor a fallback.
            if (!string.IsNullOrEmpty(startupProjectPath))
            {
                settings.Project.FileSystemProjectPath = startupProjectPath;
            }

            var startupLessonPath = staticArgs.FileProjectPath;

            // StartupProjectFile was already set from FileProjectPath above, so this fallback
            // applies only when neither that argument nor an earlier value exists; with both empty
            // and a fallback of a.lesson, StartupProjectFile becomes a.lesson.
            if (string.IsNullOrEmpty(startupLessonPath) && string.IsNullOrEmpty(settings.Project.StartupProjectFile)
                && !string.IsNullOrEmpty(_fallbackLessonPath))
            {
                startupLessonPath = _fallbackLessonPath;
            }

            if (!string.IsNullOrEmpty(startupLessonPath))
            {
                settings.Project.StartupProjectFile = startupLessonPath;
            }
        }

        void ApplyBenchmarkSettings(ProductSceneSettings settings, CommandLineOptions options)
        {
            // Copied without the non-empty check, so default option values overwrite earlier
            // benchmark settings.
            settings.Benchmark.Active = options.Benchmark;
            settings.Benchmark.UnityProfiler = options.BenchmarkUnityProfiler;
            settings.Benchmark.ProjectPath = options.Project;
            settings.Benchmark.LessonFile = options.File;
            settings.Benchmark.Language = options.BenchmarkLanguage;
            settings.Benchmark.StateDelaySeconds = options.BenchmarkStateDelay;
            settings.Benchmark.StateCount = options.BenchmarkStateCount;
            settings.Benchmark.OutputName = options.BenchmarkOutputName;
        }

        async Task ApplyApiUrlSettings(ProductSceneSettings settings, CommandLineOptions options)
        {
            // WebGL skips this whole step and gets its API URL only from ApplyDeepLinkSettings.
            if (UnityPlatformHelper.IsWebGL)
            {
                return;
            }

            // Use production URL by default
            // Use this instead of default so we can detect when an API URL was not passed in on the command line
            settings.Server.InitialApiUrl = settings.Server.ApiUrl;
            // InitialApiUrl keeps the URL that settings already had, replaced by the command-line
            // URL when one was given.
            ApplySetting(ref settings.Server.InitialApiUrl, options.APIUrl);
            // Precedence rises down these calls and the last non-empty value wins: built-in
            // production URL, then InitialApiUrl, then the saved URL, then the command-line URL.
            // With nothing saved or passed and an empty starting value, ApiUrl stays at the
            // production URL and the version check below runs.
            ApplySetting(ref settings.Server.ApiUrl, "https://app.portal.example/api/v1");
            ApplySetting(ref settings.Server.ApiUrl, settings.Server.InitialApiUrl);
            ApplySetting(ref settings.Server.ApiUrl, _portalHelper.GetSavedApiUrl());
            ApplySetting(ref settings.Server.ApiUrl, options.APIUrl);

            var defaultUrl = settings.Server.ApiUrl;

            // Check if there is a newer version on the server that was not published to the main server
            // If there is, use the main server instead
            if (defaultUrl == "https://app.portal.example/api/v1")
            {
                if (BuildVersionHelper.IsPublicVersion())
                {
                    var result = await GetProductVersionOnServer(settings);

                    if (result == null)
                    {
                        Log.Info("Unable to get product version on server.");
                    }
                    else
                    {
                        Log.Info($"Product version on server - '{result.SuperMajor}.{result.Major}.{result.Minor}'");
                        // If our build is ahead of the current version on the server, use submission instead
                        if (BuildVersionHelper.IsAheadGivenVersion(result))
                        {
                            Log.Info("Version is ahead of server, switching to use submission.");
                            // A non-empty constant always assigns, so from here the build uses the
                            // submission server.
                            ApplySetting(ref settings.Server.ApiUrl, "https://submission.portal.example/api/v1");
                        }
                    }
                }
            }
        }

        void ApplyProxySettings(ProductSceneSettings settings)
        {
            // Saved proxy values override only when non-empty, while DisableCertPinning is copied
            // from saved settings in every case.
            ApplySetting(ref settings.Proxy.Url, _jsonWebServiceProxy.GetSavedProxyUrl());
            ApplySetting(ref settings.Proxy.Username, _jsonWebServiceProxy.GetSavedProxyUsername());
            ApplySetting(ref settings.Proxy.Password, _jsonWebServiceProxy.GetSavedProxyPassword());
            settings.Proxy.DisableCertPinning = _settingsHelper.GetSettings().Proxy.DisableCertPinning;
        }

        void ApplyEntryPointSettings(ProductSceneSettings settings)
        {
            // Product, platform, file source and the license flag are always assigned, while scene
            // names are applied only when the injected string is non-empty.
            settings.Project.FileSource = _fileSource;
            settings.Project.PublishPlatform = _publishPlatform;
            settings.ProductInfo.Product = _product;
            settings.Licenses.IsLicenseRequired = _isLicenseRequired;

            ApplySetting(ref settings.ProductInfo.FrontendScene, _frontendScene);
            ApplySetting(ref settings.ProductInfo.EntryPointScene, _entryPointScene);
        }

        void ApplyLanguageSettings(ProductSceneSettings settings)
        {
            var savedSettings = _settingsHelper.GetSettings();

            Log.Info("System Language: " + System.Globalization.CultureInfo.CurrentCulture.Name + " Preferred Language: " + savedSettings.LanguageInfo.UserPreferredLanguage);

            // Culture name first, then a non-empty saved preference overrides it; when both are
            // empty the previous value stays. For example, culture en-US with a saved fr-FR ends
            // as fr-FR.
            ApplySetting(ref settings.LanguageInfo.UserPreferredLanguage,
                System.Globalization.CultureInfo.CurrentCulture.Name);

            ApplySetting(ref settings.LanguageInfo.UserPreferredLanguage,
                savedSettings.LanguageInfo.UserPreferredLanguage);
        }

        void ApplyDeviceSettings(ProductSceneSettings settings)
        {
            // Note that the end user can manually override OVR Preferred Headset during runtime,
            // so having an XR device preference stored in the settings should have a lower priority
            ApplySetting(ref settings.Devices.XrDevice, _xrDevice);

            // These flags are assigned directly, unlike the XR device, which keeps its previous
            // value when the injected one is empty.
            settings.Devices.IsVrSupported = _isVrSupported;
            settings.Devices.IsVrRequired = _isVrRequired;
            settings.Devices.IsCameraSupported = _isCameraSupported;
        }

        /// <summary>
        /// Assigns only a non-null, non-empty value, so an empty string can never clear a field.
        /// Repeated calls on one field give last non-empty wins: a, then empty, then b leaves b,
        /// and a then empty leaves a.
        /// </summary>
        void ApplySetting(ref string field, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                field = value;
            }
        }
    }
}
