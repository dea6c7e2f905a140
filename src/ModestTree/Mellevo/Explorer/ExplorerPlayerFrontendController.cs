/*
 * Drives the frontend startup flow from the shared scene settings. StartFrontend first runs
 * LoadSceneSettings synchronously, which resets one-shot flags and copies credentials into the
 * static ApiHelper. It then hands StartFrontendAsync to the AsyncProcessor. That method creates
 * the frontend views and registers them for ticking. It then looks for a bundled local project,
 * checks the portal for any deep link, and loops over launch paths until one succeeds or the token
 * is cancelled. The steps communicate only by changing _sceneSettings and ApiHelper fields, so
 * each step's result depends on what the earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using ModestTree.Common;
using ModestTree;
using UnityEngine.Networking;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendController : DisposableCollectorBase
    {
        /// <summary>
        /// Each factory produces one view per StartFrontendAsync run; the views live only until
        /// that run's launch loop ends.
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
        readonly TickableManager _tickableManager;
        readonly AsyncProcessor _asyncProcessor;
        readonly ProjectsHelper _projectsHelper;
        readonly LessonsHelper _lessonsHelper;
        readonly PortalHelper _portalHelper;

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
        /// LoadSceneSettings must finish before the async flow starts, because the flow reads the
        /// deep-link and login fields it clears. Process queues the task without awaiting it, so
        /// this method returns at once.
        /// </summary>
        public void StartFrontend(CancellationToken token)
        {
            LoadSceneSettings();

            _asyncProcessor.Process(StartFrontendAsync(token));
        }

        /// <summary>
        /// WebGL builds cannot inspect directories, so there a local project counts as present when
        /// an HTTP GET for license.mtlic under the path succeeds. On other platforms the directory
        /// must hold a file manifest whose text loads non-empty. Every other outcome, including a
        /// failed WebGL request, returns false.
        /// </summary>
        async Task<bool> LocalProjectExists(string projectPath)
        {
            if (UnityPlatformHelper.IsWebGL)
            {
                var url = UrlUtil.Combine(projectPath, "license.mtlic");

                using var www = UnityWebRequest.Get(url);
                await www.SendWebRequest();

                if(www.result == UnityWebRequest.Result.Success)
                {
                    return true;
                }
            }
            else if(Directory.Exists(projectPath))
            {
                Log.Info($"Found local project directory: {projectPath}");
                var fileManifestName = _fileManifestCache.GetNameOfAnyFileManifestInDir(projectPath);

                if (!string.IsNullOrEmpty(fileManifestName))
                {
                    var fileManifestFilename = UrlUtil.Combine(projectPath, fileManifestName);
                    var fileManifest = await _fileDownloadHelper.LoadTextFromFile(
                        $"file://{fileManifestFilename}", null, CancellationToken.None);

                    if (!string.IsNullOrEmpty(fileManifest))
                    {
                        Log.Info($"Found file manifest in local project directory: {fileManifestFilename}");
                        return true;
                    }

                    Log.Warn($"Contents of included file manifest '{fileManifestFilename}' are invalid.");
                }
                else
                {
                    Log.Warn($"Unable to find file manifest in directory '{projectPath}' for local project.");
                }
            }

            return false;
        }

        async Task StartFrontendAsync(CancellationToken token)
        {
            var frontendInstances = new List<ExplorerPlayerFrontendViewFacade>();

            foreach (var factory in _viewFactories)
            {
                // Each view is registered for Tick, LateTick and FixedTick; the matching removals
                // after the launch loop keep the TickableManager from holding disposed views.
                var instance = factory.Create();
                instance.Initialize();
                _tickableManager.Add(instance);
                _tickableManager.AddLate(instance);
                _tickableManager.AddFixed(instance);

                frontendInstances.Add(instance);
            }

            // Resumes in the next frame, so the newly registered views tick once before any disk
            // or network work begins.
            await Awaiters.NextFrame;

            // Check for local project
            var localProjectPath = Path.Combine(Application.dataPath, "Project");
            // Resolves to a "Project" folder directly under Application.dataPath.
            var localProjectExists = await LocalProjectExists(localProjectPath);

            if(localProjectExists)
            {
                // A non-empty LocalProject later forces Multiplayer off, skips the product version
                // check and sends the loop to the anonymous-lesson branch unless the direct-launch
                // branch applies first.
                _sceneSettings.Project.LocalProject = localProjectPath;
            }

            // The returned flag is ignored; the call's effects reach the loop only through
            // _sceneSettings (Valid, ErrorCode, AccessToken, StartupProjectFile and related
            // fields).
            if (_sceneSettings.DeepLink.Valid)
            {
                // This function checks for a valid token
                await ProcessAndValidateDeepLink(token);
            }

            // The portal is asked for the Multiplayer feature only when online and no local
            // project is set; in every other case the feature is forced off.
            if (!_sceneSettings.Server.OfflineMode && string.IsNullOrEmpty(_sceneSettings.Project.LocalProject))
            {
                _sceneSettings.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");
            }
            else
            {
                _sceneSettings.Features.Multiplayer = false;
            }

            if (string.IsNullOrEmpty(_sceneSettings.Project.LocalProject))
            {
                 // Only portal-backed sessions run the product version check, against the
                 // configured API URL.
                 await _productVersionController.StartProductVersion(_sceneSettings.Server.ApiUrl, true, token);
            }

            // Passed to StartLogin; it drops to false once a local-project or deep-link attempt
            // fails, and a failed login leaves it unchanged.
            var firstTime = true;

            // Branches are tried in priority order: direct launch, local project, deep link, then
            // interactive login. Each failing branch except login clears the settings that
            // selected it, so the next pass falls to a lower branch. For example, a failed
            // anonymous login sets DeepLink.Valid false, and the next pass reaches StartLogin.
            // Cancellation is checked only after a whole pass.
            do
            {
                // Direct launch needs a temp project path, a startup lesson file and an access
                // token all present.
                if (!string.IsNullOrEmpty(_sceneSettings.Pipeline.ProjectTempPath) && !string.IsNullOrEmpty(_sceneSettings.Project.StartupProjectFile) &&
                    !string.IsNullOrEmpty(_sceneSettings.Server.AccessToken))
                {
                    // Launch lesson directly
                    ApiHelper.UserId = _sceneSettings.Server.UserId;
                    // ApiHelper must carry these credentials before lesson models are generated
                    // and the launch starts.
                    ApiHelper.ApiUrl = _sceneSettings.Server.ApiUrl;
                    ApiHelper.AccessToken = _sceneSettings.Server.AccessToken;
                    var tempProject = _projectsHelper.CreateTempLocalProject(_sceneSettings.Pipeline.ProjectTempPath);

                    // Picks the lesson whose Path equals StartupProjectFile; lesson is null when
                    // none matches, and the launch is then skipped.
                    var lesson = (await _lessonsHelper.GenerateLessonModelsForProject(tempProject.LocalPath)).FirstOrDefault(
                        x => x.Path == _sceneSettings.Project.StartupProjectFile);

                    // An empty StartupState means launching without a specific state; otherwise
                    // the text must parse as a StateId.
                    StateId? startupState = string.IsNullOrEmpty(_sceneSettings.Project.StartupState) ? null : StateId.Parse(_sceneSettings.Project.StartupState);

                    if (lesson != null &&
                        await _launchController.TryLaunchSinglePlayer(tempProject, lesson, startupState, token))
                    {
                        break;
                    }

                    // Clearing all four fields makes the direct-launch condition false on the next
                    // pass, so a failed launch is not retried.
                    _sceneSettings.Pipeline.ProjectTempPath = string.Empty;
                    _sceneSettings.Project.StartupProjectFile = string.Empty;
                    _sceneSettings.Project.StartupState = string.Empty;
                    _sceneSettings.Server.AccessToken = string.Empty;
                }
                else if (!string.IsNullOrEmpty(_sceneSettings.Project.LocalProject))
                {
                    // The bundled or configured local project is wrapped as a temp local project
                    // for the anonymous lesson flow.
                    var tempProject = _projectsHelper.CreateTempLocalProject(_sceneSettings.Project.LocalProject);

                    if (await _anonymousLessonController.StartAnonymousLesson(tempProject, token))
                    {
                        break;
                    }

                    // Cleared after a failure so the next pass tries the deep link or login
                    // instead.
                    _sceneSettings.Project.LocalProject = string.Empty;
                    firstTime = false;
                }
                else if (_sceneSettings.DeepLink.Valid)
                {
                    // This path is reached only while DeepLink.Valid is still set after
                    // ProcessAndValidateDeepLink.
                    if (await _anonymousLoginController.StartAnonymousLogin(token))
                    {
                        break;
                    }

                    _sceneSettings.DeepLink.Valid = false;
                    firstTime = false;
                }
                else
                {
                    // Interactive login is the fallback; on failure the loop repeats it until it
                    // succeeds or the token is cancelled.
                    if (await _loginController.StartLogin(firstTime, token))
                    {
                        break;
                    }
                }
            }
            while(!token.IsCancellationRequested);

            // Undoes the registration done before the loop, then runs both dispose phases in
            // order.
            foreach(var instance in frontendInstances)
            {
                _tickableManager.Remove(instance);
                _tickableManager.RemoveLate(instance);
                _tickableManager.RemoveFixed(instance);

                instance.Dispose();
                instance.LateDispose();
            }
        }

        // Deep link settings
        async Task<bool> ProcessAndValidateDeepLink(CancellationToken token)
        {
            // Returns true only when a user could be resolved, either from the link's token or by
            // a silent shared-link login. A null shared-link lookup still returns true, but it
            // invalidates the link in the settings.
            var validated = false;
            // Read without a key check, unlike the optional token, lesson and state keys that
            // follow, so a deep link is expected to carry a shared-link code.
            var sharedLinkCode = _sceneSettings.DeepLink.Options["sharedlink"];
            string accessToken = _sceneSettings.DeepLink.Options.ContainsKey("token") ? _sceneSettings.DeepLink.Options["token"] : null;
            string lessonId = _sceneSettings.DeepLink.Options.ContainsKey("lesson") ? _sceneSettings.DeepLink.Options["lesson"] : null;
            string stateId = _sceneSettings.DeepLink.Options.ContainsKey("state") ? _sceneSettings.DeepLink.Options["state"] : null;
            // Assigned inside the condition below; it stays null when no token is given and the
            // shared-link login fails.
            PortalHelper.User userInfo = null;

            // If we already have a valid access token, then we have a user authenticated already. 
            // No need to login again.
            if (!string.IsNullOrEmpty(accessToken) && ((userInfo = await _portalHelper.GetCurrentUser(accessToken)) != null))
            {
                // Cancellation is checked after each portal round trip, so a cancelled token
                // aborts the method with an exception rather than a false result.
                token.ThrowIfCancellationRequested();
                // User already logged in.
                _sceneSettings.DeepLink.HasValidToken = true;
            }
            else
            {
                // do a silent login with shared link..
                var loginResult = await _portalHelper.Login(null, null, sharedLinkCode);
                // A failed login marks the link invalid with UnknownSharedLink, so the launch loop
                // never takes the deep-link branch; userInfo stays null and the method returns
                // false.
                if (loginResult == null || !loginResult.Succeeded)
                {
                    Log.Error("Failed to login using shared link. " + loginResult?.ErrorMessage);
                    _sceneSettings.DeepLink.Valid = false;
                    _sceneSettings.DeepLink.ErrorCode = DeepLinkErrors.UnknownSharedLink;
                }
                else
                {
                    accessToken = loginResult.AccessToken;
                    // get current user info.
                    userInfo = await _portalHelper.GetCurrentUser(accessToken);
                    token.ThrowIfCancellationRequested();
                }
            }

            // Credentials go into both the scene settings and ApiHelper, so the shared-link lookup
            // below and the later launch steps authenticate as this user.
            if (userInfo != null)
            {
                // Populate user info
                _sceneSettings.Server.UserId = userInfo.Id;
                _sceneSettings.Server.Username = userInfo.Username;
                _sceneSettings.Server.AccessToken = accessToken;
                ApiHelper.UserId = userInfo.Id;
                ApiHelper.AccessToken = accessToken;

                // get project settings
                var sharedLinkInfo = await _portalHelper.GetSharedLinkInformation(sharedLinkCode, ApiHelper.AccessToken);
                token.ThrowIfCancellationRequested();
                // A null result means the user cannot open the shared link. All startup and review
                // fields are blanked and the link is invalidated, which steers the launch loop
                // away from the deep-link branch.
                if (sharedLinkInfo == null)
                {
                    // user do not have permission to review project 
                    _sceneSettings.Server.MultiplayerRoomId = string.Empty;
                    _sceneSettings.Project.StartupState = string.Empty;
                    _sceneSettings.Project.StartupProjectFile = string.Empty;
                    _sceneSettings.Project.StartupProjectId = string.Empty;
                    _sceneSettings.Project.ProjectId = string.Empty;
                    _sceneSettings.DeepLink.Valid = false;
                    _sceneSettings.DeepLink.ErrorCode = DeepLinkErrors.UnknownSharedLink;
                    _sceneSettings.DeepLink.IsReviewLink = false;
                    _sceneSettings.DeepLink.ReviewLinkPresenterTools = false;
                }
                else
                {
                    // Populate project info from project settings
                    _sceneSettings.Server.MultiplayerRoomId = sharedLinkInfo.RoomId;
                    _sceneSettings.Project.StartupState = stateId;
                    // An explicit lesson option overrides the link's own lesson. For example,
                    // lesson=Intro starts "Intro" even if the link names a different lesson.
                    _sceneSettings.Project.StartupProjectFile = lessonId ?? sharedLinkInfo.LessonName;
                    _sceneSettings.Project.StartupProjectId = sharedLinkInfo.ProjectId.ToString();
                    _sceneSettings.Project.ProjectId = sharedLinkInfo.ProjectId.ToString();
                    _sceneSettings.DeepLink.IsReviewLink = sharedLinkInfo.ReviewUi;
                    _sceneSettings.DeepLink.ReviewLinkPresenterTools = sharedLinkInfo.PresenterTools;
                }

                validated = true;
            }

            return validated;
        }

        void LoadSceneSettings()
        {
            // Settings are logged before the one-shot flags below change them, so the log shows
            // the values this frontend entered with.
            Log.Info($"Entering frontend with the following settings:\n{_sceneSettings}");

            // Clears the link flags only; Options and ErrorCode keep their values.
            if (_sceneSettings.Frontend.ClearDeepLink)
            {
                _sceneSettings.DeepLink.IsDeepLink = false;
                _sceneSettings.DeepLink.Valid = false;
                _sceneSettings.DeepLink.IsReviewLink = false;
            }

            // One-shot request: the flag resets itself, and the cleared credentials are what
            // ApiHelper receives below, so no stale session is reused.
            if (_sceneSettings.Frontend.PromptForLogin)
            {
                _sceneSettings.Frontend.PromptForLogin = false;
                _sceneSettings.Server.UserId = "";
                _sceneSettings.Server.Username = "";
                _sceneSettings.Server.AccessToken = "";
                _sceneSettings.Server.RefreshToken = "";
                _sceneSettings.Server.HasLoggedIn = false;
            }

            // One-shot request, like PromptForLogin, which drops the previous lesson and room
            // selection.
            if (_sceneSettings.Frontend.PromptForLesson)
            {
                _sceneSettings.Frontend.PromptForLesson = false;
                _sceneSettings.Server.MultiplayerRoomId = "";
                _sceneSettings.Server.OnlineProjectId = "";
                _sceneSettings.Project.FileSystemProjectPath = "";
                _sceneSettings.Project.StartupProjectFile = "";
                _sceneSettings.Project.ProjectId = "";
            }

            // Copy userId and accessToken to ApiHelper
            ApiHelper.UserId = _sceneSettings.Server.UserId;
            // These copies come before the saved-login override below, which can replace UserId
            // and RefreshToken.
            ApiHelper.AccessToken = _sceneSettings.Server.AccessToken;
            ApiHelper.RefreshToken = _sceneSettings.Server.RefreshToken;
            ApiHelper.RevokableSessionId = _portalHelper.GetSavedRevokableSessionId();

            // Use saved refresh token to connect to portal to login
            var savedSettings = _savedSettingsHelper.GetSettings();
            // Saved portal credentials are used only outside deep links, when both the saved
            // settings and the portal helper hold a saved login. UserId then takes the saved
            // username value.
            if (!_sceneSettings.DeepLink.IsDeepLink && !string.IsNullOrEmpty(savedSettings.Login.Username) &&
                !string.IsNullOrEmpty(savedSettings.Login.RefreshToken) &&
                !string.IsNullOrEmpty(_portalHelper.GetSavedUsername()))
            {
                ApiHelper.UserId = _portalHelper.GetSavedUsername();
                ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
            }

            _vrSelectionHandler.UserSelection = _sceneSettings.Project.IsVrSelected;

            // VR support detection
            if (!_vrSelectionHandler.IsDeviceDetected && _vrSelectionHandler.AutoDetectVr
                && _sceneSettings.Devices.IsVrSupported)
            {
                // Detection is refreshed only when no device has been found yet, auto-detection is
                // on, and the settings report VR support.
                _vrSelectionHandler.Refresh();
            }

            // If set, use the server url from the command line
            if (!string.IsNullOrEmpty(_sceneSettings.Server.ApiUrl))
            {
                // An empty ApiUrl leaves ApiHelper.ApiUrl at whatever value it already holds.
                ApiHelper.ApiUrl = _sceneSettings.Server.ApiUrl;
            }
        }
    }
}
