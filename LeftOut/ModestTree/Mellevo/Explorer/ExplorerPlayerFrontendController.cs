/*
 * Runs the player frontend's startup: it builds and ticks the view facades, applies one-shot
 * frontend flags and copies login state into the static ApiHelper fields, picks up a bundled local
 * project if one exists, and validates a deep link through the portal. After deciding multiplayer
 * and starting the product version, it loops through launch routes in a fixed priority until one
 * succeeds or the token is cancelled, then unregisters and disposes the views. StartFrontend calls
 * LoadSceneSettings synchronously before any async work. Every step reads and rewrites the shared
 * _sceneSettings, so earlier steps decide which branch later ones take.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IO=System.IO;
using System.Collections.Generic;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree.UnityGuiTypes;
using ModestTree.ModestGui;
using ModestTree.Explorer;
using ModestTree.Util.Zenject;
using System.Linq;
using ModestTree.ModestGui.ExtendedControls;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendController : DisposableCollectorBase
    {
        /// <summary>
        /// One view facade is created per factory on each start; the facades live only as long as
        /// the launch loop runs.
        /// </summary>
        readonly ExplorerPlayerFrontendViewFacade.Factory[] _viewFactories;
        readonly AnonymousLessonController _anonymousLessonController;
        readonly AnonymousLoginController _anonymousLoginController;
        readonly LaunchController _launchController;
        readonly LoginController _loginController;
        readonly ProductVersionController _productVersionController;
        readonly ProductSceneSettings _sceneSettings;
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly VrSelectionHandler _vrSelectionHandler;
        readonly FileDownloadHelper _fileDownloadHelper;
        readonly FileManifestCache _fileManifestCache;
        /// <summary>
        /// Drives the manually created facades' regular, late and fixed ticks, since they are not
        /// bound through the container.
        /// </summary>
        readonly TickableManager _tickableManager;
        /// <summary>
        /// Runs the async startup from the synchronous StartFrontend entry point.
        /// </summary>
        readonly AsyncProcessor _asyncProcessor;
        readonly ProjectsHelper _projectsHelper;
        readonly LessonsHelper _lessonsHelper;
        readonly PortalHelper _portalHelper;

        /// <summary>
        /// Only stores dependencies; nothing happens until StartFrontend is called.
        /// </summary>
        public ExplorerPlayerFrontendController(
            ExplorerPlayerFrontendViewFacade.Factory[] viewFactories,
            AnonymousLessonController anonymousLessonController,
            AnonymousLoginController anonymousLoginController,
            LaunchController launchController,
            LoginController loginController,
            ProductVersionController productVersionController,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            VrSelectionHandler vrSelectionHandler,
            FileDownloadHelper fileDownloadHelper,
            FileManifestCache fileManifestCache,
            TickableManager tickableManager,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectsHelper,
            LessonsHelper lessonsHelper,
            PortalHelper portalHelper)
        {
            _viewFactories = viewFactories;
            _anonymousLessonController = anonymousLessonController;
            _anonymousLoginController = anonymousLoginController;
            _launchController = launchController;
            _loginController = loginController;
            _productVersionController = productVersionController;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _vrSelectionHandler = vrSelectionHandler;
            _fileDownloadHelper = fileDownloadHelper;
            _fileManifestCache = fileManifestCache;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _projectsHelper = projectsHelper;
            _lessonsHelper = lessonsHelper;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// LoadSceneSettings runs first and synchronously, so logout and lesson-reset flags and the
        /// ApiHelper values are applied before any async step reads them; the method returns while
        /// the task continues under the AsyncProcessor.
        /// </summary>
        public void StartFrontend(CancellationToken token)
        {
            LoadSceneSettings();
            _asyncProcessor.Process(StartFrontendAsync(token));
        }

        async Task StartFrontendAsync(CancellationToken token)
        {
            // The same instances are kept so exactly these can be unregistered and disposed once
            // the loop ends.
            var viewFacades = new List<ExplorerPlayerFrontendViewFacade>();

            foreach (var viewFactory in _viewFactories)
            {
                var viewFacade = viewFactory.Create();
                // Initialized before being registered, so no tick reaches a facade that has not
                // been set up.
                viewFacade.Initialize();
                _tickableManager.Add(viewFacade);
                _tickableManager.AddLate(viewFacade);
                _tickableManager.AddFixed(viewFacade);
                viewFacades.Add(viewFacade);
            }

            // Yields until the next frame before the file and network work begins.
            await Awaiters.NextFrame;

            // A folder named Project under the application's data path marks a bundled project; on
            // success LocalProject is set to the relative name "Project", which the launch loop
            // later hands to CreateTempLocalProject.
            var projectFolder = IO.Path.Combine(Application.dataPath, "Project");
            if (IO.Directory.Exists(projectFolder))
            {
                var manifestFileName = _fileManifestCache.GetNameOfAnyFileManifestInDir(projectFolder);
                if(!string.IsNullOrEmpty(manifestFileName))
                {
                    var manifestPath = UrlUtil.Combine(projectFolder, manifestFileName);
                    // The manifest text is only checked for being non-empty here, not parsed; an
                    // empty result logs a warning and leaves LocalProject unset.
                    var assetJson = await _fileDownloadHelper.LoadTextFromFile(manifestPath, null, CancellationToken.None);
                    if (!string.IsNullOrEmpty(assetJson))
                        _sceneSettings.Project.LocalProject = "Project";
                    else
                        Log.Warn($"Contents of manifest '{manifestPath}' are invalid.");
                }
                else
                    Log.Warn($"Unable to find filemanifest in directory '{projectFolder}' for local project.");
            }

            // Runs before the multiplayer check and the launch loop because it fills AccessToken,
            // StartupProjectFile and DeepLink.Valid, which decide the loop's branch; its bool
            // result is ignored and the outcome is read back from the settings.
            if (_sceneSettings.DeepLink.Valid)
            {
                await ProcessAndValidateDeepLink(token);
            }

            // A project from the data folder counts as local here even when the server is online.
            if (_sceneSettings.Server.OfflineMode || !String.IsNullOrEmpty(_sceneSettings.Project.LocalProject))
            {
                //offline mode or a local project: force multiplayer off
                _sceneSettings.Features.Multiplayer = false;
            }
            else
            {
                _sceneSettings.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");
            }

            // Awaited before any launch route so the product version is started against the API
            // URL, which a deep link may already have set.
            await _productVersionController.StartProductVersion(_sceneSettings.Server.ApiUrl, true, token);

            // Starts true and becomes false once a local project or deep link fails; it is passed
            // to StartLogin when the loop falls through to login.
            bool onlineProject = true;

            // Branch priority is full online launch data, then local project, then deep link, then
            // login. Each failing branch clears the settings that selected it, so the next pass
            // drops one level; for example, a valid deep link whose anonymous login fails sets
            // Valid false and reaches StartLogin with onlineProject false. The login branch clears
            // nothing and repeats until it succeeds or cancellation is seen after a pass.
            do
            {
                // All three of temp path, startup file and access token must be non-empty to try a
                // direct online launch.
                if (!(string.IsNullOrEmpty(_sceneSettings.Pipeline.ProjectTempPath) ||
                    string.IsNullOrEmpty(_sceneSettings.Project.StartupProjectFile) ||
                    string.IsNullOrEmpty(_sceneSettings.Server.AccessToken)))
                {
                    // Set before the helpers below run, so any API calls they make use these
                    // credentials.
                    ApiHelper.UserId = _sceneSettings.Server.UserId;
                    ApiHelper.ApiUrl = _sceneSettings.Server.ApiUrl;
                    ApiHelper.AccessToken = _sceneSettings.Server.AccessToken;

                    var projectRepoModel = _projectsHelper.CreateTempLocalProject(_sceneSettings.Pipeline.ProjectTempPath);

                    var lessons = await _lessonsHelper.GenerateLessonModelsForProject(projectRepoModel.LocalPath);
                    // The startup file must equal a lesson's Path exactly; with no match nothing
                    // is launched and the fields are cleared.
                    var lessonToLaunch = lessons.FirstOrDefault(x => x.Path == _sceneSettings.Project.StartupProjectFile);
                    // An empty StartupState means no start state (null); otherwise it is parsed
                    // into a StateId.
                    var stateIdToLaunch = string.IsNullOrEmpty(_sceneSettings.Project.StartupState) ? (StateId?)null : StateId.Parse(_sceneSettings.Project.StartupState);

                    if (lessonToLaunch != null)
                    {
                        //Play online project
                        if (await _launchController.TryLaunchSinglePlayer(projectRepoModel, lessonToLaunch, stateIdToLaunch, token))
                        {
                            break;
                        }
                    }
                    //Something went wrong, clear these out so we'll be prompted to login/pick lessons
                    _sceneSettings.Pipeline.ProjectTempPath = string.Empty;
                    _sceneSettings.Project.StartupProjectFile = string.Empty;
                    _sceneSettings.Project.StartupState = string.Empty;
                    _sceneSettings.Server.AccessToken = string.Empty;
                }
                else if (!string.IsNullOrEmpty(_sceneSettings.Project.LocalProject))
                {
                    //Play local project
                    var model = _projectsHelper.CreateTempLocalProject(_sceneSettings.Project.LocalProject);
                    if (await _anonymousLessonController.StartAnonymousLesson(model, token))
                    {
                        break;
                    }
                    // Cleared so the next pass skips the local-project branch.
                    _sceneSettings.Project.LocalProject = string.Empty;
                    onlineProject = false;
                }
                else if (_sceneSettings.DeepLink.Valid)
                {
                    //Play a deeplink
                    if (await _anonymousLoginController.StartAnonymousLogin(token))
                        break;

                    // Marks the deep link spent so the next pass falls through to login.
                    _sceneSettings.DeepLink.Valid = false;
                    onlineProject = false;
                }
                else
                {
                    //login and pick project
                    if (await _loginController.StartLogin(onlineProject, token))
                        break;
                }
            }
            while (!token.IsCancellationRequested);

            // Reached after a successful launch breaks out or after cancellation; each facade is
            // taken off all three tick lists before Dispose and LateDispose.
            foreach (var viewFacade in viewFacades)
            {
                _tickableManager.Remove(viewFacade);
                _tickableManager.RemoveLate(viewFacade);
                _tickableManager.RemoveFixed(viewFacade);
                viewFacade.Dispose();
                viewFacade.LateDispose();
            }
        }

        /// <summary>
        /// Returns true only when a portal user was resolved, either from the link's own token or
        /// by logging in with the shared code; an unauthorized link is reported through
        /// DeepLink.Valid and ErrorCode.
        /// </summary>
        async Task<bool> ProcessAndValidateDeepLink(CancellationToken token)
        {
            var validated = false;
            // Read without a ContainsKey check, unlike the optional keys below, so a valid deep
            // link is expected to carry this key.
            string sharedLinkCode = _sceneSettings.DeepLink.Options["sharedlink"];
            string accessToken = _sceneSettings.DeepLink.Options.ContainsKey("token") ? _sceneSettings.DeepLink.Options["token"] : null;
            string lessonId = _sceneSettings.DeepLink.Options.ContainsKey("lesson") ? _sceneSettings.DeepLink.Options["lesson"] : null;
            string stateId = _sceneSettings.DeepLink.Options.ContainsKey("state") ? _sceneSettings.DeepLink.Options["state"] : null;

            PortalHelper.User userInfo = null;

            // GetCurrentUser is called only for a non-empty token; if it returns null the code
            // falls through to logging in with the shared code.
            if (!String.IsNullOrEmpty(accessToken) && (userInfo = await _portalHelper.GetCurrentUser(accessToken)) != null)
            {
                token.ThrowIfCancellationRequested();
                _sceneSettings.DeepLink.HasValidToken = true;
            }
            else
            {
                PortalHelper.LoginResult result = await _portalHelper.Login(shareCode: sharedLinkCode);
                if (result == null || !result.Succeeded)
                {
                    // The result may be null, in which case the message just ends after the fixed
                    // text.
                    Log.Error("Failed to login using shared link. " + result?.ErrorMessage);
                    _sceneSettings.DeepLink.Valid = false;
                    _sceneSettings.DeepLink.ErrorCode = DeepLinkErrors.Unauthorized;
                }
                else
                {
                    accessToken = result.AccessToken;
                    userInfo = await _portalHelper.GetCurrentUser(accessToken);
                    token.ThrowIfCancellationRequested();
                }
            }
            // Credentials are stored in both the settings and ApiHelper before fetching link
            // information, because that request passes ApiHelper.AccessToken.
            if (userInfo != null)
            {
                _sceneSettings.Server.UserId = userInfo.Id;
                _sceneSettings.Server.Username = userInfo.Username;
                _sceneSettings.Server.AccessToken = accessToken;
                ApiHelper.UserId = userInfo.Id;
                ApiHelper.AccessToken = accessToken;
                PortalHelper.SharedLinkInformation info = await _portalHelper.GetSharedLinkInformation(sharedLinkCode, ApiHelper.AccessToken);
                token.ThrowIfCancellationRequested();
                // A user was found but the link gave no information: startup targets are wiped and
                // the link marked unauthorized, yet the method still returns true.
                if (info == null)
                {
                    _sceneSettings.Server.MultiplayerRoomId = String.Empty;
                    _sceneSettings.Project.StartupState = String.Empty;
                    _sceneSettings.Project.StartupProjectFile = String.Empty;
                    _sceneSettings.Project.StartupProjectId = String.Empty;
                    _sceneSettings.Project.ProjectId = String.Empty;
                    _sceneSettings.DeepLink.Valid = false;
                    _sceneSettings.DeepLink.ErrorCode = DeepLinkErrors.Unauthorized;
                    _sceneSettings.DeepLink.IsReviewLink = false;
                    _sceneSettings.DeepLink.ReviewLinkPresenterTools = false;
                }
                else
                {
                    _sceneSettings.Server.MultiplayerRoomId = info.RoomId;
                    _sceneSettings.Project.StartupState = stateId;
                    // An explicit lesson option overrides the lesson name stored with the link.
                    _sceneSettings.Project.StartupProjectFile = lessonId == null ? info.LessonName : lessonId;
                    _sceneSettings.Project.StartupProjectId = info.ProjectId.ToString();
                    // The link's project id fills both the startup and the current project id.
                    _sceneSettings.Project.ProjectId = info.ProjectId.ToString();
                    _sceneSettings.DeepLink.IsReviewLink = info.ReviewUi;
                    _sceneSettings.DeepLink.ReviewLinkPresenterTools = info.PresenterTools;
                }
                validated = true;
            }
            return validated;
        }

        /// <summary>
        /// Applies the one-shot frontend flags, then pushes the resulting credentials, saved
        /// session data and API URL into ApiHelper and sets up VR selection.
        /// </summary>
        void LoadSceneSettings()
        {
            // Logs every setting as it stands on entry, before any flag changes it.
            Log.Info(string.Format("Entering frontend with the following settings:\n{0}", _sceneSettings));

            if (_sceneSettings.Frontend.ClearDeepLink)
            {
                _sceneSettings.DeepLink.IsDeepLink = false;
                _sceneSettings.DeepLink.Valid = false;
                _sceneSettings.DeepLink.IsReviewLink = false;
            }

            //Logging out
            if (_sceneSettings.Frontend.PromptForLogin)
            {
                // The flag is reset so the logout clears credentials only once per entry.
                _sceneSettings.Frontend.PromptForLogin = false;
                _sceneSettings.Server.UserId = "";
                _sceneSettings.Server.Username = "";
                _sceneSettings.Server.AccessToken = "";
                _sceneSettings.Server.RefreshToken = "";
                _sceneSettings.Server.HasLoggedIn = false;
            }
            //Going back from lesson meny or lessons
            if (_sceneSettings.Frontend.PromptForLesson)
            {
                // Reset likewise, so returning from a lesson clears the chosen project and room
                // once.
                _sceneSettings.Frontend.PromptForLesson = false;
                _sceneSettings.Server.MultiplayerRoomId = "";
                _sceneSettings.Server.OnlineProjectId = "";
                _sceneSettings.Project.FileSystemProjectPath = "";
                _sceneSettings.Project.StartupProjectFile = "";
                _sceneSettings.Project.ProjectId = "";
            }

            // Copied after the flag handling so credentials cleared above also reach ApiHelper.
            ApiHelper.UserId = _sceneSettings.Server.UserId;
            ApiHelper.AccessToken = _sceneSettings.Server.AccessToken;
            ApiHelper.RefreshToken = _sceneSettings.Server.RefreshToken;
            ApiHelper.RevokableSessionId = _portalHelper.GetSavedRevokableSessionId();

            var settings = _savedSettingsHelper.GetSettings();
            // Saved login applies only outside a deep link and when saved settings hold both a
            // username and a refresh token; ApiHelper.UserId is then set to the saved username
            // value returned by the portal helper.
            if (!_sceneSettings.DeepLink.IsDeepLink && !String.IsNullOrEmpty(settings.Login.Username) && !String.IsNullOrEmpty(settings.Login.RefreshToken))
            {
                if (!String.IsNullOrEmpty(_portalHelper.GetSavedUsername()))
                {
                    ApiHelper.UserId = _portalHelper.GetSavedUsername();
                    ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
                }
            }

            _vrSelectionHandler.UserSelection = _sceneSettings.Project.IsVrSelected;
            // Refresh runs only when no device is detected, auto-detection is on and the devices
            // settings report VR support.
            if (!_vrSelectionHandler.IsDeviceDetected && _vrSelectionHandler.AutoDetectVr && _sceneSettings.Devices.IsVrSupported)
            {
                _vrSelectionHandler.Refresh();
            }

            // An empty ApiUrl leaves ApiHelper's existing URL unchanged.
            if (!string.IsNullOrEmpty(_sceneSettings.Server.ApiUrl))
            {
                ApiHelper.ApiUrl = _sceneSettings.Server.ApiUrl;
            }
        }
    }
}
