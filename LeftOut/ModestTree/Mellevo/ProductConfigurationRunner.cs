/*
 * Sets up input, VR detection and portal helpers for a product's configuration scene, then fills
 * the shared scene settings and loads the next scene. The installer hands its inspector values to
 * the runner. Zenject runs the runner's Initialize as an IInitializable: it builds the settings,
 * then applies installer values, API URL overrides and saved proxy values in that order, and
 * starts an async step. That step layers launcher and command-line arguments on top, checks for VR
 * on player builds and picks project and lesson paths with fallbacks. It then loads either the
 * next scene or the critical error scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ProductConfigurationInstaller : MonoInstaller<ProductConfigurationInstaller>
    {
        public string NextSceneToLoad;
        
        public FileSystemSource FileSource;
        public MelleVoProduct Product;
        public bool IsLicenseRequired;

        public string FrontendScene;
        [Tooltip("if no project path is supplied, use this fallback path")]
        public string FallbackProjectPath;
        public string FallbackLessonPath;
        
        public override void InstallBindings()
        {
            // Mobile platforms get the mobile input setup; every other platform gets the desktop
            // one.
            if (UnityPlatformHelper.IsMobile)
            {
                MguiInstaller.InstallFromResource(Container, MguiInstaller.InputType.Mobile);
            }
            else
            {
                MguiInstaller.InstallFromResource(Container, MguiInstaller.InputType.Desktop);
            }
            
            Container.BindInterfacesAndSelfTo<VrSelectionHandler>().AsSingle();
            PortalHelperInstaller.Install(Container);
            // The runner is bound only under its interfaces, so the container reaches it through
            // IInitializable rather than by its concrete type; the inspector values fill
            // Construct's trailing parameters.
            Container.BindInterfacesTo<ProductConfigurationRunner>().AsSingle()
                .WithArguments(NextSceneToLoad, FileSource, Product, IsLicenseRequired, FrontendScene, FallbackProjectPath, FallbackLessonPath);
        }
    }
    
    public class ProductConfigurationRunner : IInitializable
    {
        private AsyncProcessor _asyncProcessor;
        private LoadingSceneLoader _sceneLoader;
        private VrSelectionHandler _vrSelectionHandler;
        private PortalHelper _portalHelper;
        private JsonWebServiceProxy _jsonWebServiceProxy;
        private string _nextScene;
        public FileSystemSource _fileSource;
        private MelleVoProduct _product;
        private bool _isLicenseRequired;
        private string _frontendScene;
        private string _fallbackProjectPath;
        private string _fallbackLessonPath;

        /// <summary>
        /// Zenject calls this method after creating the runner; the plain values after the services
        /// come from the installer's WithArguments.
        /// </summary>
        [Inject]
        public void Construct(AsyncProcessor asyncProcessor,
            LoadingSceneLoader sceneLoader,
            VrSelectionHandler vrSelectionHandler,
            PortalHelper portalHelper,
            JsonWebServiceProxy jsonWebServiceProxy,
            string nextScene,
            FileSystemSource fileSource, MelleVoProduct product, bool isLicenseRequired, string frontendScene, string fallbackProjectPath, string fallbackLessonPath)
        {
            _asyncProcessor = asyncProcessor;
            _sceneLoader = sceneLoader;
            _vrSelectionHandler = vrSelectionHandler;
            _portalHelper = portalHelper;
            _jsonWebServiceProxy = jsonWebServiceProxy;
            _nextScene = nextScene;
            _fileSource = fileSource;
            _product = product;
            _isLicenseRequired = isLicenseRequired;
            _frontendScene = frontendScene;
            _fallbackProjectPath = fallbackProjectPath;
            _fallbackLessonPath = fallbackLessonPath;
        }

        public void Initialize()
        {
            // Fails at once, because without a target scene there is nothing to load once
            // configuration ends.
            if (string.IsNullOrEmpty(_nextScene))
            {
                throw new Exception("No scene name was given when trying to load out of the settings scene");
            }

            var settings = ProductSceneSettings.CreateSceneSettings();

            // add static pinned certs first so that portal validations succeed
            JsonWebServiceProxy.PinnedCerts.AddRange(settings.Server.PinnedPublicKeys);

            ApplyEntryPointSettings(settings);
            ApplyApiUrlSettings(settings);
            ApplyProxySettings(settings);

            // The load runs as a task on the AsyncProcessor, so Initialize can return before the
            // VR check and the scene load finish.
            _asyncProcessor.Process(LoadNextSceneWithCommandLineSettings(settings));
        }

        void ApplyApiUrlSettings(ProductSceneSettings settings)
        {
            // InitialApiUrl starts as the configured URL, and only the command line can change it;
            // ApiUrl can also take a saved value, but the command line is applied last and beats
            // it. Example: saved URL A and no command-line URL gives ApiUrl A, with InitialApiUrl
            // left at the configured one; adding command-line URL B sets both to B.
            settings.Server.InitialApiUrl = settings.Server.ApiUrl;

            // Command line arg
            ApplySetting(ref settings.Server.InitialApiUrl, TalsalioCommandLineParser.Options.APIUrl);

            // Overriden saved url
            ApplySetting(ref settings.Server.ApiUrl, _portalHelper.GetSavedApiUrl());
            ApplySetting(ref settings.Server.ApiUrl, TalsalioCommandLineParser.Options.APIUrl);
        }

        /// <summary>
        /// Each saved value replaces the scene's value only when it is non-empty, field by field,
        /// so a saved URL without credentials keeps the scene's username and password.
        /// </summary>
        void ApplyProxySettings(ProductSceneSettings settings)
        {
            // Saved proxy settings
            ApplySetting(ref settings.Proxy.Url, _jsonWebServiceProxy.GetSavedProxyUrl());
            ApplySetting(ref settings.Proxy.Username, _jsonWebServiceProxy.GetSavedProxyUsername());
            ApplySetting(ref settings.Proxy.Password, _jsonWebServiceProxy.GetSavedProxyPassword());
        }

        // Apply the settings from the installer in the product configuration scene.
        public void ApplyEntryPointSettings(ProductSceneSettings settings)
        {
            // These three are copied as given, even when empty or default. Only the entry scene
            // goes through ApplySetting, so an empty FrontendScene keeps the scene's own entry
            // scene.
            settings.Project.FileSource = _fileSource;
            settings.ProductInfo.Product = _product;
            settings.Licenses.IsLiscenseRequired = _isLicenseRequired;
            
            // optional entry scene
            ApplySetting(ref settings.ProductInfo.EntryScene, _frontendScene);
        }

        /// <summary>
        /// Refreshes the VR device state and writes whether a device was found, overwriting
        /// IsVrDetected with either true or false.
        /// </summary>
        async Task CheckForVr(ProductSceneSettings settings)
        {
            await _vrSelectionHandler.AsyncRefresh();
            settings.Devices.IsVrDetected = _vrSelectionHandler.IsDeviceDetected;
        }

        async Task LoadNextSceneWithVrCheck(ProductSceneSettings settings)
        {
            await CheckForVr(settings);

            LoadNextScene();
        }
        
        /// <summary>
        /// Launcher arguments come first, then login and room arguments. Player builds then handle
        /// the VR input mode and the hardware check. A VR device that is required but not found
        /// leads to the error scene instead of the next scene.
        /// </summary>
        public async Task LoadNextSceneWithCommandLineSettings(ProductSceneSettings settings)
        {
            // Win/Mac launcher settings
            ApplySetting(ref settings.Project.StartupProjectFile, TorviVikStaticArguments.FileProjectPath);
            ApplySetting(ref settings.Pipeline.ProjectKey, TorviVikStaticArguments.ProjectKey);
            ApplySetting(ref settings.Pipeline.ProjectCommit, TorviVikStaticArguments.ProjectCommit);
            ApplySetting(ref settings.Pipeline.ProjectTempPath, TorviVikStaticArguments.ProjectTempPath);

            // Login settings
            ApplySetting(ref settings.Server.LoginToken, TalsalioCommandLineParser.Options.AuthToken);
            ApplySetting(ref settings.Server.Username, TalsalioCommandLineParser.Options.Username);
            // The user id is filled from the same username argument as Username.
            ApplySetting(ref settings.Server.UserId, TalsalioCommandLineParser.Options.Username);
            
            // Handle multiplayer for TALSALIO
            ApplySetting(ref settings.Server.MultiplayerRoomId, TalsalioCommandLineParser.Options.Room);

            // Handle VR settings
            if (settings.IsPlayer)
            {
                var inputModeStr = TalsalioCommandLineParser.Options.InputMode;
                if (!string.IsNullOrEmpty(inputModeStr))
                {
                    // Matching ignores case, so "VR" or "NonVR" also work; any other non-empty
                    // value only logs a warning and leaves IsVrSelected unchanged.
                    if (inputModeStr.ToLower() == "vr")
                    {
                        settings.Project.IsVrSelected = true;
                    }
                    else if (inputModeStr.ToLower() == "nonvr")
                    {
                        settings.Project.IsVrSelected = false;
                    }
                    else
                    {
                        Log.Warn("Unhandled command line arg for input mode '{0}'", inputModeStr);
                    }
                }

                // Check for any VR hardware
                if (settings.Devices.IsVrSupported)
                {
                    // Without VR support no check runs, so IsVrDetected keeps whatever the
                    // settings already held when it is tested below.
                    await CheckForVr(settings);
                }

                if (settings.Devices.IsVrRequired && !settings.Devices.IsVrDetected)
                {
                    // VR required but no device was found
                    Log.Error("VR devices is required but no device was detected");
                    LoadErrorScene("No VR device detected");
                    // Returning here means the next scene is never loaded on this path.
                    return;
                }
            }

            // Precedence is the launcher's absolute path, then a path already in the settings,
            // then the fallback under Application.dataPath. Example: with no launcher path, no
            // settings path and fallback "Projects/Demo", filePath becomes dataPath combined with
            // "Projects/Demo". If every source is empty, the settings path stays as it was.
            var filePath = TorviVikStaticArguments.ProjectAbsolutePath;
            if (string.IsNullOrEmpty(filePath) && string.IsNullOrEmpty(settings.Project.FileSystemProjectPath) && !string.IsNullOrEmpty(_fallbackProjectPath))
            {
                filePath = Path.Combine(Application.dataPath, _fallbackProjectPath);
            }
            if (!string.IsNullOrEmpty(filePath))
            {
                settings.Project.FileSystemProjectPath = filePath;
            }

            // the LP is an optional field, so only assign it if the player wants to force a start lesson
            var lessonPath = TorviVikStaticArguments.FileProjectPath;
            // The lesson follows the same precedence, but the fallback is used as given and not
            // joined to dataPath. A non-empty launcher value was already written at the top of
            // this method, so assigning it again changes nothing.
            if (string.IsNullOrEmpty(lessonPath) && string.IsNullOrEmpty(settings.Project.StartupProjectFile) && !string.IsNullOrEmpty(_fallbackLessonPath))
            {
                lessonPath = _fallbackLessonPath;
            }
            if (!string.IsNullOrEmpty(lessonPath))
            {
                settings.Project.StartupProjectFile = lessonPath;
            }

            LoadNextScene();
        }

        void LoadNextScene()
        {
            _sceneLoader.LoadScene(_nextScene);
        }

        void LoadErrorScene(string errorMessage)
        {
            // Loads the critical error scene, and the callback binds the error message into that
            // scene's container before it starts.
            _sceneLoader.LoadScene("CriticalErrorScene",
                container => NoVrDetectedBindings(errorMessage, container), false, false);
        }

        void NoVrDetectedBindings(string error, DiContainer container)
        {
            CriticalErrorSceneInstaller.ApplyBindings(container, error, false, false, false);
        }

        /// <summary>
        /// Null or empty values leave the field untouched, so repeated calls on one field act as
        /// layers where the last non-empty value wins.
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
