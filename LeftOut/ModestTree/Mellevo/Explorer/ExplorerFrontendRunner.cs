/*
 * Starts the explorer frontend once dependency injection is done, and handles the application quit
 * request. Initialize shows the loading screen, subscribes to the quit signal and hands
 * InitializeFrontend to the async processor. That task settles the license state before any
 * frontend starts. The quit signal runs ShutdownApplication, which returns a held license before
 * calling the real quit. Either frontend facade may be absent, so the runner works with whichever
 * ones were injected.
 */
using System.Threading.Tasks;
using ModestTree.Frontend;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerFrontendRunner : DisposableCollectorBase, IInitializable
    {
        readonly ApplicationQuitOverrideHandler _quitHandler;
        readonly NonVrFrontendFacade _nonVrFrontendFacade;
        private readonly LoadingSceneLoader _loadingSceneLoader;
        readonly VrFrontendFacade _vrFrontendFacade;
        readonly AsyncProcessor _asyncProcessor;
        readonly LicenseHelper _licenseHelper;
        readonly PortalHelper _portalHelper;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Both frontend facades are optional injections, so either field may be null and every use
        /// of them checks for that.
        /// </summary>
        public ExplorerFrontendRunner(
            ApplicationQuitOverrideHandler quitHandler,
            [InjectOptional] NonVrFrontendFacade nonVrFrontendFacade,
            LoadingSceneLoader loadingSceneLoader,
            [InjectOptional] VrFrontendFacade vrFrontendFacade,
            AsyncProcessor asyncProcessor,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _quitHandler = quitHandler;
            _nonVrFrontendFacade = nonVrFrontendFacade;
            _loadingSceneLoader = loadingSceneLoader;
            _vrFrontendFacade = vrFrontendFacade;
            _asyncProcessor = asyncProcessor;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            Log.Info("Entering frontend with the following settings:\n{0}".Fmt(ProductSceneSettings.GetSceneSettings()));
            // The loading screen is forced on here, and nothing in this class turns it off again.
            _loadingSceneLoader.SetForceLoadingScreenVisibility(true);

            _signalBus.Subscribe<ApplicationQuitSignal>(OnApplicationQuit);

            // Initialize returns at once, and the frontend start goes on as a task run by the
            // async processor.
            _asyncProcessor.Process(InitializeFrontend());
        }

        private void OnApplicationQuit()
        {
            // The task is queued with CannotBeCancelled because the license return has to finish
            // before ActualQuit runs.
            _asyncProcessor.Process(ShutdownApplication(), asyncMode: AsyncBlockModes.CannotBeCancelled);
        }

        private async Task InitializeFrontend()
        {
            // Wait a frame before starting frontend, otherwise some frontends (OSX) won't
            // see the events and load the wrong resolution
            ProductSceneSettings settings = ProductSceneSettings.GetSceneSettings();

            await Awaiters.NextFrame;

            // A license given in the scene settings is validated only when a license is required,
            // the current one is not valid and the string is non-empty.
            if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid && !string.IsNullOrEmpty(settings.Licenses.License))
            {
                _licenseHelper.ValidateCurrentLicense();
            }

            // If validation did not help, saved licenses are cleared and a grant is tried. The
            // grant needs user id, login token and API URL all to be non-empty. A failed grant is
            // only logged, and startup still goes on.
            if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
            {
                if (_licenseHelper.DoesLicenseFileExist())
                {
                    await _licenseHelper.ClearSavedLicenses();
                }

                if (!string.IsNullOrEmpty(settings.Server.UserId) && !string.IsNullOrEmpty(settings.Server.LoginToken) && !string.IsNullOrEmpty(settings.Server.ApiUrl))
                {
                    if (await _licenseHelper.TryGrant(settings.Server.ApiUrl, settings.Server.UserId, settings.Server.LoginToken))
                    {
                        Log.Info("Grant license with launch parameters was successful.");
                    }
                    else
                    {
                        Log.Error("Tried to grant license with launch parameters, but was unsucessful.");
                    }
                }
            }

            await Awaiters.NextFrame;

            // The non-VR facade picks the starting view when it is present, and the VR one is
            // asked only without it. The view stays None if neither facade was injected.
            Frontend.FrontendProductHandler.FrontendView startingFrontend = FrontendProductHandler.FrontendView.None;

            if (_nonVrFrontendFacade != null)
            {
                startingFrontend = await _nonVrFrontendFacade.FrontendHandler.ExplorerPreLaunchCheck();
            }
            else if (_vrFrontendFacade != null)
            {
                startingFrontend = await _vrFrontendFacade.FrontendHandler.ExplorerPreLaunchCheck();
            }

            // Every injected facade is started with the same view, so if both are present, both
            // frontends start.
            _nonVrFrontendFacade?.FrontendHandler.StartFrontendTask(startingFrontend);
            _vrFrontendFacade?.FrontendHandler.StartFrontendTask(startingFrontend);
        }

        private async Task ShutdownApplication()
        {
            if (_licenseHelper.IsLicenseRequired && _licenseHelper.IsLicenseValid)
            {
                // A license is handed back only if one is required and is currently valid, and the
                // real quit waits for that return to complete.
                await _licenseHelper.ReturnLicense(PortalHelper.ApiUrl, _licenseHelper.License);
            }

            _quitHandler.ActualQuit();
        }
    }
}
