/*
 * Runs the application's front-end menu flow as an async state machine over FrontendView values.
 * After Zenject injects the dependencies, Initialize loads scene settings into fields, builds the
 * UI and starts FrontendTaskRunner on the AsyncProcessor. The runner gets a first view, either
 * passed in or from the subclass's PreLaunchCheck, and then loops: GetFrontendViewResult shows one
 * screen and races that screen's button-stream task against the optional top-layer sidebar task
 * and a per-iteration cancellation token, while views fired on the SignalBus from elsewhere can
 * interrupt the wait. The screen handlers update shared state (UserId and UserToken held
 * statically in PortalHelper, ApiUrl, proxy strings, _roomId, _path) that SaveSceneSettings copies
 * back and subclasses read when they launch. Subclasses supply the subviews, the pre-launch
 * decision and the launch itself.
 */
using System.Runtime.CompilerServices;
using ModestTree.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenject;
using UnityEngine;

using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Builders;
using ModestTree.FileSystem;
using ModestTree.ModestGui;
using ModestTree.Mellevo;
using ModestTree.DorriZa;
using ModestTree.DorriZa.Popups;
using ModestTree.UiImporter.Core;
using ModestTree.UiImporter.Util;
using ModestTree.DorriZa.MessagePopup;
using ModestTree.DorriZa.CurrentSettingsPopup;
using ModestTree.Debugging;
using UnityEngine.SceneManagement;
using UniRx;
using System.Globalization;
using System.IO;

namespace ModestTree.Frontend
{
    public abstract partial class FrontendProductHandler : DisposableCollectorBase, IInitializable
    {
        #region Constants
        /// <summary>
        /// PlayerPrefs key for a bool stored through PlayerPrefsX; HideScreen sets it whenever the
        /// server select screen is left, and LoginCheck reads it back through
        /// CanSkipServerSelectScreen so later starts without a user go straight to login.
        /// </summary>
        private const string SkipServerSelectScreenKey = "SkipServerSelectScreen";
        #endregion

        #region Fields for Zenject Injection
        MgCanvas _menuCanvas;
        MgCanvas _popupCanvas;
        IUiFactory _frontendFactory;
        ICommonPopupHandler _popupHandler;
        LoadingSceneLoader _loadingSceneLoader;
        WindowStack _frontendWindowStack;
        WindowManager _windowManager;
        protected AsyncProcessor _asyncProcessor;
        /// <summary>
        /// Replaced at the start of each runner iteration and cancelled at its end; cancelling
        /// completes the token task that GetFrontendViewResult and each screen loop race against,
        /// so whichever waits lost the race return instead of lingering.
        /// </summary>
        CancellationTokenSource _currentViewCancellableToken;
        EntryPointPopupHelper _entryPointPopupHelper;
        AccountValidationHelper _accountValidationHelper;
        PrivacyPolicyHelper _privacyPolicyHelper;
        VrSelectionHandler _vrSelectionHandler;
        SignalBus _signalBus;
        IStringEncryptor _stringEncryptor;
        PortalHelper _portalHelper;
        JsonWebServiceProxy _jsonWebServiceProxy;
        protected LicenseHelper _licenseHelper;

        /// <summary>
        /// When true, the projects, invites, settings and avatar settings screens also show the top
        /// layer, and its sidebar task joins the race in GetFrontendViewResult.
        /// </summary>
        protected bool _useToplayer;
        protected bool _useOnlineProjects;
        /// <summary>
        /// Set by LoginCheck when a user id and password are known but no token; ShowLogin then
        /// keeps the login screen hidden and LoginViewTask fills the fields and fires one login
        /// attempt, clearing this flag first.
        /// </summary>
        protected bool _autoLoginAttempt;
        /// <summary>
        /// Gates the invites and avatar settings sidebar choices in TopLayerViewTask; when false
        /// those choices only show an error status.
        /// </summary>
        protected bool _isMultiplayerEnabled;
        /// <summary>
        /// Copied from the scene settings and cleared once a server version has been fetched, so
        /// the startup update check in the runner runs at most once per successful fetch.
        /// </summary>
        bool _checkForVersionUpdate;

        #endregion

        #region Loaded Parameters
        /// <summary>
        /// _path is the project folder and _roomId the multiplayer room later used for launching;
        /// _passwordParameter only feeds the one automatic login and is nulled right after it is
        /// used.
        /// </summary>
        protected string _path, _file, _onlineProjectId, _roomId, _passwordParameter;
        protected string _proxyDomain, _proxyPort, _proxyUsername, _proxyPassword;
        #endregion

        #region Persistent Data
        /// <summary>
        /// Swapped for a new source on every UpdateUserData call; cancelling the old one makes an
        /// avatar refresh still in flight throw at its next token check instead of overwriting
        /// newer data.
        /// </summary>
        protected CancellationTokenSource _updateUserDataCancelToken = new CancellationTokenSource();
        protected string _offlineProjectsHeaderText = "Create Room - Single Player";
        /// <summary>
        /// ShowProjects passes the negation of this to the project selector, so lessons can be
        /// created only when it is false.
        /// </summary>
        protected bool _requireLessonFile = true;

        /// <summary>
        /// Holds -1 until UpdateInviteCount stores a real count, so callers can tell "not loaded"
        /// from zero invites.
        /// </summary>
        protected ReactiveProperty<int> _invitecount = new ReactiveProperty<int>(-1);

        /// <summary>
        /// The identity properties forward to static members of PortalHelper, so every holder of
        /// PortalHelper sees the same token, user id and API URL as this handler.
        /// </summary>
        public string UserToken
        {
            get { return PortalHelper.Token; }
            set { PortalHelper.Token = value; }
        }

        public string UserId
        {
            get { return PortalHelper.UserId; }
            set { PortalHelper.UserId = value; }
        }

        public string ApiUrl
        {
            get { return PortalHelper.ApiUrl; }
            set { PortalHelper.ApiUrl = value; }
        }

        public int InviteCount { get { return _invitecount.Value; } }

        public MgCanvas MenuCanvas { get { return _menuCanvas; } }

        /// <summary>
        /// True only when both the saved username and saved password keys exist in PlayerPrefs; a
        /// missing password alone turns it off.
        /// </summary>
        public bool RememberMe { get { return PlayerPrefs.HasKey("RememberMeUserName") && PlayerPrefs.HasKey("RememberMePassword"); } }
        #endregion

        #region Loaded Views
        /// <summary>
        /// Built by InitializeUI from the UI factory; the screen fields below are expected to be
        /// assigned by the subclass in InitializeSubviews, and each Show method asserts its screen
        /// is present.
        /// </summary>
        protected View _view;
        protected TopLayer _topLayer;
        protected ProjectSelector _projectSelector;
        protected ServerSelectScreen _serverSelectScreen;
        protected ProxySettingsScreen _proxySettingsScreen;
        protected LoginHandler _loginHandler;
        protected AccountRegisterScreen _accountRegisterScreen;
        protected PasswordResetScreen _passwordResetScreen;
        protected HomeScreen _homeScreen;
        protected InvitesScreen _invitesScreen;
        protected SettingsScreen _settingsScreen;
        protected AvatarSettingsScreen _avatarSettingsScreen;
        /// <summary>
        /// Screen shown in the current iteration; it starts at None, the enum's zero value, so the
        /// first ShowScreen has nothing to hide.
        /// </summary>
        protected FrontendView _currentScreen;
        #endregion

        #region Zenject Injection
        /// <summary>
        /// Zenject method injection; the two Id attributes pick the separately bound menu and popup
        /// canvases, and all fields here are set before Zenject calls Initialize.
        /// </summary>
        [Inject]
        public void InitializeBase(
            [Inject(Id = "MenuCanvas")] MgCanvas menuCanvas,
            [Inject(Id = "PopupCanvas")] MgCanvas popupCanvas,
            LoadingSceneLoader loadingSceneLoader,
            IUiFactory frontendFactory,
            ICommonPopupHandler popupHandler,
            WindowStack frontendWindowStack,
            WindowManager windowManager,
            AsyncProcessor asyncProcessor,
            EntryPointPopupHelper entryPointPopupHelper,
            AccountValidationHelper accountValidationHelper,
            PrivacyPolicyHelper privacyPolicyHelper,
            VrSelectionHandler vrSelectionHandler,
            SignalBus signalBus, IStringEncryptor stringEncryptor,
            PortalHelper portalHelper,
            JsonWebServiceProxy jsonWebServiceProxy,
            LicenseHelper licenseHelper
            )
        {
            _menuCanvas = menuCanvas;
            _popupCanvas = popupCanvas;
            _loadingSceneLoader = loadingSceneLoader;
            _frontendFactory = frontendFactory;
            _popupHandler = popupHandler;
            _frontendWindowStack = frontendWindowStack;
            _windowManager = windowManager;
            _asyncProcessor = asyncProcessor;
            _entryPointPopupHelper = entryPointPopupHelper;
            _accountValidationHelper = accountValidationHelper;
            _privacyPolicyHelper = privacyPolicyHelper;
            _vrSelectionHandler = vrSelectionHandler;
            _signalBus = signalBus;
            _stringEncryptor = stringEncryptor;
            _portalHelper = portalHelper;
            _jsonWebServiceProxy = jsonWebServiceProxy;
            _licenseHelper = licenseHelper;
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Passing null makes the runner ask PreLaunchCheck for the first view instead of forcing
        /// one.
        /// </summary>
        public virtual void Initialize()
        {
            InitializeFrontend();
            StartFrontendTask(null);
        }

        /// <summary>
        /// Forces the loading screen visible first so it stays up while settings load; the runner
        /// or login flow releases it later.
        /// </summary>
        protected void InitializeFrontend()
        {
            _loadingSceneLoader.SetForceLoadingScreenVisibility(true);

            LoadSceneSettings();

            // ApiUrl sources in order of priority: the scene settings value applied in
            // LoadSceneSettings, then a URL saved earlier through PortalHelper, then the built-in
            // default address.
            if(string.IsNullOrEmpty(ApiUrl))
            {
                if(_portalHelper.DoesSavedApirUrlExists())
                {
                    ApiUrl = _portalHelper.GetSavedApiUrl();
                }
                else
                {
                    ApiUrl = "https://app.modesttree.example/api";
                }
            }

            InitializeUI();
            // The subscription is tied to this DisposableCollectorBase through AddTo, so it ends
            // when the handler is disposed; each URL change refreshes the server name shown on the
            // login screen.
            PortalHelper.ApiUrlObservable.Subscribe(OnApiUrlChanged).AddTo(this);
        }
        #endregion

        #region Frontend Tasks
        /// <summary>
        /// Starts the flow at a given view, or through PreLaunchCheck when null; the work runs on
        /// the AsyncProcessor, so this returns before any screen is shown.
        /// </summary>
        public void StartFrontendTask(FrontendView? view)
        {
            _asyncProcessor.Process(FrontendTaskRunner(view));
        }

        public void InitializeUI()
        {
            // The window manager must get its root stack and popup container before any popup is
            // requested by the screens.
            _windowManager.RootWindow = _frontendWindowStack;
            _windowManager.Container = _popupCanvas.RectTransform;

            _view = _frontendFactory.Create(_menuCanvas.RectTransform).CreateView<View>();

            _view.Root.RectTransform.FillToParent();

            // Puts the popup canvas one sorting step above the menu canvas so popups draw over the
            // menus.
            _popupCanvas.SetSortingOrder(_menuCanvas.Canvas.sortingOrder + 1);

            var popupCanvasScaler = _popupCanvas.GetComponent<MgCanvasScaler>();
            popupCanvasScaler.uiScaleMode = MgCanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and a 0.5 match, popup scaling blends width and height
            // changes equally; the menu canvas only gets the scale mode set here.
            popupCanvasScaler.referenceResolution = new Vector2(1920, 1080);
            popupCanvasScaler.matchWidthOrHeight = 0.5f;

            _menuCanvas.GetComponent<MgCanvasScaler>().uiScaleMode = MgCanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Runs last so the subclass can find the view and canvases already configured when it
            // creates its screens.
            InitializeSubviews();
        }

        #region Login/Skip Tasks
        /// <summary>
        /// Chooses where a start without a forced view should go. A stored token is checked against
        /// the server: no user, or a user whose id differs from UserId, clears the token and sends
        /// to login, while a match falls through to LaunchCheck. No token but a user id and
        /// password sets the auto-login flag and goes to login. No user id and no project path goes
        /// to server select unless the skip flag is saved. Any other case, e.g. a user id with
        /// neither token nor password, returns LaunchCheck.
        /// </summary>
        protected async Task<FrontendView> LoginCheck()
        {
            if (!string.IsNullOrEmpty(UserToken))
            {
                var retrievedUser = await _portalHelper.GetCurrentUser(UserToken);
                if (retrievedUser == null)
                {
                    Log.Warn("Unable to get a user associated with the given token");
                    UserToken = null;
                    return FrontendView.ShowLogin;
                }
                else if (retrievedUser.id != UserId)
                {
                    Log.Warn("Token does not match the user");
                    UserToken = null;
                    return FrontendView.ShowLogin;
                }
            }
            else if (!string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(_passwordParameter))
            {
                //Need to login to get token
                _autoLoginAttempt = true;
                return FrontendView.ShowLogin;
            }
            else if (string.IsNullOrEmpty(UserId) && string.IsNullOrEmpty(_path))
            {
                if (CanSkipServerSelectScreen())
                {
                    return FrontendView.ShowLogin;
                }

                return FrontendView.ShowServerSelect;
            }

            return FrontendView.LaunchCheck;
        }

        #endregion

        async Task FrontendTaskRunner(FrontendView? view)
        {
            FrontendView nextView;
            if (view.HasValue)
            {
                nextView = view.Value;
            }
            else
            {
                // With no forced view the subclass decides whether to launch right away or which
                // screen to show first.
                nextView = await PreLaunchCheck();
            }

            if (nextView == FrontendView.Launch)
            {
                _loadingSceneLoader.SetForceLoadingScreenVisibility(false);
                Launch();
                return;
            }

            //Post launch screens
            await UpdateUserData();

            // The startup version check runs only when the flag is set and the scene settings
            // report the one product value tested here.
            if (_checkForVersionUpdate && ProductSceneSettings.GetSceneSettings().ProductInfo.Product == MelleVoProduct.Xplorer)
            {
                _loadingSceneLoader.SetLoadingScreenText("Checking for updates");
                var serverVersion = await GetProductVersionOnServer();
                if (serverVersion != null)
                {
                    var isBehind = BuildVersionHelper.IsBehindGivenVersion(serverVersion);
                    // Cleared once any server version arrived, whether or not it is newer, so the
                    // check is not repeated.
                    _checkForVersionUpdate = false;

                    if (isBehind)
                    {
                        // The update popup is processed without awaiting it, so the menu loop
                        // starts while the popup is open.
                        _asyncProcessor.Process(ShowVersionUpdatePopup(serverVersion, true));
                    }
                }
            }

            _loadingSceneLoader.SetForceLoadingScreenVisibility(false);
            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);

            while (true)
            {
                // A fresh token source per iteration, because the previous one is cancelled at the
                // end of each pass.
                _currentViewCancellableToken = new CancellationTokenSource();
                try
                {
                    // Shows the screen for nextView and waits for the view it returns.
                    var thisHandlerViewTask = GetFrontendViewResult(_currentViewCancellableToken.Token, nextView);
                    // Completes with the next FrontendView fired on the SignalBus by anything
                    // else, so an outside request can switch screens while this screen is waiting.
                    Task<FrontendView> outsideHandlerViewTask = _signalBus.GetStream<FrontendView>().AsTask();

                    var completedTask = await Task.WhenAny(thisHandlerViewTask, outsideHandlerViewTask);

                    // Either winner means a screen is about to be shown, so any forced or
                    // signalled loading screen is released.
                    _loadingSceneLoader.SetForceLoadingScreenVisibility(false);
                    _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);

                    //Frontend handler loop
                    if (completedTask == thisHandlerViewTask)
                    {
                        var currentView = nextView;
                        // LaunchCheck is not a screen; it is announced on the bus and then
                        // resolved by the subclass's PreLaunchCheck into Launch or a screen.
                        if (thisHandlerViewTask.Result == FrontendView.LaunchCheck)
                        {
                            _signalBus.Fire(FrontendView.LaunchCheck);
                            nextView = await PreLaunchCheck();
                        }
                        else
                        {
                            nextView = thisHandlerViewTask.Result;
                        }

                        // Launch is refused while a license is required but not valid; the loop
                        // stays on the screen it came from. Example: a login returning LaunchCheck
                        // that resolves to Launch without a license shows the status error and
                        // redisplays login.
                        if(nextView == FrontendView.Launch && _licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
                        {
                            SetStatusText("Cannot enter lesson without a valid license. Re-login to get a new license", true);
                            Log.Error("Cannot enter lesson without a valid license. Re-login to get a new license");
                            nextView = currentView;
                        }

                        // Broadcasts the chosen view so other listeners can follow the menu state;
                        // the outside task for this pass has already completed or lost, so it is
                        // not triggered by this.
                        _signalBus.Fire(nextView);
                        if (nextView == FrontendView.Launch)
                        {
                            Launch();
                            break;
                        }
                    }
                    else if (completedTask == outsideHandlerViewTask)
                    {
                        var result = outsideHandlerViewTask.Result;
                        // Outside requests cannot start a launch: Launch and LaunchCheck become
                        // None, which hides the current screen and leaves only the token and the
                        // next outside request to wait on.
                        if (result == FrontendView.Launch || result == FrontendView.LaunchCheck)
                        {
                            nextView = FrontendView.None;
                        }
                        else
                        {
                            nextView = result;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled wait retries the same nextView with a new token source on the
                    // next pass.
                    continue;
                }

                // Ends the losing waits of this pass, e.g. the screen loop that was still
                // listening when an outside view won.
                _currentViewCancellableToken.Cancel();
            }
        }

        /// <summary>
        /// Copies scene settings into the handler's fields. A pending login prompt wipes the stored
        /// user id, name and token and a pending lesson prompt wipes room, online project, path and
        /// file; both flags are reset on the shared settings object, so each prompt applies once.
        /// </summary>
        protected virtual void LoadSceneSettings()
        {
            var settings = ProductSceneSettings.GetSceneSettings();

            Log.Info("Entering frontend with the following settings:\n{0}".Fmt(settings));

            if (settings.Frontend.PromptForLogin)
            {
                settings.Frontend.PromptForLogin = false;
                settings.Server.UserId = "";
                settings.Server.Username = "";
                settings.Server.LoginToken = "";
            }

            if (settings.Frontend.PromptForLesson)
            {
                settings.Frontend.PromptForLesson = false;
                settings.Server.MultiplayerRoomId = "";
                settings.Server.OnlineProjectId = "";
                settings.Project.FileSystemProjectPath = "";
                settings.Project.StartupProjectFile = "";
            }

            // Loading stuff
            _path = settings.Project.FileSystemProjectPath;
            // The token is taken as is, even empty, so LoginCheck sees exactly what the settings
            // held.
            UserToken = settings.Server.LoginToken;

            // Remembered credentials come first and explicit settings override them: a saved
            // username "amy" is replaced only if settings carry a non-empty UserId, and a settings
            // password replaces the saved one only when non-empty.
            if (RememberMe)
            {
                if (!string.IsNullOrEmpty(_portalHelper.GetSavedUsername()))
                {
                    UserId = _portalHelper.GetSavedUsername();
                }

                ApplySetting(ref _passwordParameter, _portalHelper.GetSavedPassword());
        }

            if (!string.IsNullOrEmpty(settings.Server.UserId))
            {
                UserId = settings.Server.UserId;
            }

            ApplySetting(ref _passwordParameter, settings.Server.Password);
            ApplySetting(ref _file, settings.Project.StartupProjectFile);

            ApplySetting(ref _roomId, settings.Server.MultiplayerRoomId);
            ApplySetting(ref _onlineProjectId, settings.Server.OnlineProjectId);

            // The stored VR choice is applied first; the handler is refreshed only when a VR
            // device was detected or VR was selected.
            _vrSelectionHandler.UserSelection = settings.Project.IsVrSelected;

            if(settings.Devices.IsVrDetected || settings.Project.IsVrSelected)
            {
                _vrSelectionHandler.Refresh();
            }

            if (!string.IsNullOrEmpty(settings.Server.ApiUrl))
            {
                ApiUrl = settings.Server.ApiUrl;
            }

            ProductSceneSettings.ProxySettings proxySettings = settings.Proxy;

            string domain;
            int? port;
            string path;
            // Only the domain and port of the proxy URL are kept; the scheme and path are dropped.
            // A URL that fails to split, or has no port, leaves the missing parts as empty
            // strings.
            if (UrlUtil.TrySplitUrl(proxySettings.Url, out _, out domain, out port, out path))
            {
                _proxyDomain = domain ?? "";
                _proxyPort = port.HasValue ? port.Value.ToString() : "";
            }
            else
            {
                _proxyDomain = "";
                _proxyPort = "";
            }

            _proxyUsername = proxySettings.Username;
            _proxyPassword = proxySettings.Password;

            _checkForVersionUpdate = settings.Frontend.CheckForVersionUpdate;
        }

        /// <summary>
        /// Overwrites the field only with a non-empty value, so a later source with nothing in it
        /// keeps what an earlier source set.
        /// </summary>
        void ApplySetting(ref string field, string value)
        {
            if(!string.IsNullOrEmpty(value))
            {
                field = value;
            }
        }

        /// <summary>
        /// Same rule as the ref overload, applied to a ReactiveProperty so subscribers are notified
        /// only when a real value arrives.
        /// </summary>
        void ApplySetting(ReactiveProperty<string> field, string value)
        {
            if(!string.IsNullOrEmpty(value))
            {
                field.Value = value;
            }
        }

        /// <summary>
        /// Inverse of LoadSceneSettings: writes the current identity, project, room, VR and proxy
        /// state back into the shared scene settings object for a subclass to persist or pass on.
        /// </summary>
        protected virtual void SaveSceneSettings()
        {
            var settings = ProductSceneSettings.GetSceneSettings();

            settings.Project.FileSystemProjectPath = _path;
            settings.Project.StartupProjectFile = _file;
            settings.Server.ApiUrl = ApiUrl;
            settings.Server.LoginToken = UserToken;
            settings.Server.UserId = UserId;
            settings.Server.MultiplayerRoomId = _roomId;
            settings.Server.OnlineProjectId = _onlineProjectId;
            settings.Devices.IsVrDetected = _vrSelectionHandler.IsDeviceDetected;
            settings.Project.IsVrSelected = _vrSelectionHandler.UseVr;
            
            settings.Proxy.Url = "{0}:{1}".Fmt(_proxyDomain, _proxyPort);
            settings.Proxy.Username = _proxyUsername;
            settings.Proxy.Password = _proxyPassword;

            settings.Frontend.CheckForVersionUpdate = _checkForVersionUpdate;
        }

        protected void UpdateInviteCount(int inviteCount)
        {
            _invitecount.Value = inviteCount;
        }

        /// <summary>
        /// Called with no arguments it clears the shared status line, which GetFrontendViewResult
        /// does whenever a screen returns a result.
        /// </summary>
        protected void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError));
        }

        /// <summary>
        /// Multiplayer needs a room id, an API URL and a full login; missing any one of them means
        /// single player.
        /// </summary>
        protected bool IsMultiPlayer()
        {
            return !string.IsNullOrEmpty(_roomId) && !string.IsNullOrEmpty(ApiUrl) && IsLoggedIn();
        }

        /// <summary>
        /// Needs both a non-empty token and user id; offline mode sets UserId to "Offline" with an
        /// empty token, so it counts as not logged in.
        /// </summary>
        protected bool IsLoggedIn()
        {
            return !string.IsNullOrEmpty(UserToken) && !string.IsNullOrEmpty(UserId);
        }

        /// <summary>
        /// Returns false when the key was never saved or reading it throws; the exception is only
        /// logged.
        /// </summary>
        public bool CanSkipServerSelectScreen()
        {
            if (PlayerPrefs.HasKey(SkipServerSelectScreenKey))
            {
                try
                {
                    return PlayerPrefsX.GetBool(SkipServerSelectScreenKey);
                }
                catch (Exception e)
                {
                    Log.WarnException("Failed to retrieve saved username", e);
                }
            }

            return false;
        }

        public void SkipServerSelectScreen()
        {
            PlayerPrefsX.SetBool(SkipServerSelectScreenKey, true);
        }
        #endregion

        #region Async Utilities
        /// <summary>
        /// Mobile builds word the prompt as returning home; choice 0 is the first button, so only
        /// that button quits and "Cancel" returns to the caller's loop.
        /// </summary>
        async Task PromptToExit()
        {
            var exitTitle = "Exit";
            var exitMessage = "Are you sure you want to exit?";
            var exitButtonText = "Exit";

            if (UnityPlatformHelper.IsMobile)
            {
                exitTitle = "Return to Home Screen";
                exitMessage = "Are you sure you want to return to the home screen?";
                exitButtonText = "Return";
            }

            int userChoice = await _popupHandler.GetChoiceAsync(exitTitle, exitMessage, new string[] { exitButtonText, "Cancel" });

            if (userChoice == 0)
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// Returns null in the editor, without an API URL, when the server info call fails or when
        /// no version record comes back; callers treat null as "skip the update check".
        /// </summary>
        async Task<BuildVersionInfo> GetProductVersionOnServer()
        {
            // Don't run the version checking while in the editor or builds will say we are ahead
            if(UnityPlatformHelper.IsEditor)
            {
                return null;
            }

            if (string.IsNullOrEmpty(ApiUrl))
            {
                return null;
            }

            var serverResult = await _portalHelper.GetServerInfo(ApiUrl);
            if(!serverResult.Succeeded)
            {
                return null;
            }

            var explorerInfo = await _portalHelper.GetExplorerVersion();

            if (explorerInfo == null)
            {
                Log.Error("Failed to get the current version of Xplorer from the server");
                return null;
            }

            // Cleared here as well, so any successful fetch, at startup or before joining a room,
            // ends the startup check.
            _checkForVersionUpdate = false;

            // The four parts come from the server as strings and go through int.Parse, which
            // throws on non-numeric text; that exception propagates to the awaiting caller.
            return new BuildVersionInfo(
                explorerInfo.name,
                int.Parse(explorerInfo.major),
                int.Parse(explorerInfo.minor),
                int.Parse(explorerInfo.patch),
                int.Parse(explorerInfo.buildNumber));
        }

        /// <summary>
        /// Compares only the first three version parts for display, e.g. local 2.4.1 against server
        /// 2.5.0. Returns true only when the user accepts the popup, after the platform's update
        /// path has been opened.
        /// </summary>
        async Task<bool> ShowVersionUpdatePopup(BuildVersionInfo serverVerion, bool isStartup)
        {
            var localVersion = BuildVersionHelper.VersionInfo;
            var currentVersionString = "{0}.{1}.{2}".Fmt(localVersion.SuperMajor, localVersion.Major, localVersion.Minor);
            var versionToUpdateString = "{0}.{1}.{2}".Fmt(serverVerion.SuperMajor, serverVerion.Major, serverVerion.Minor);

            var installMessage = "";
            if (UnityPlatformHelper.IsAndroid)
            {
                installMessage += "Would you like to open the Google Play Store to update the app?";
            }
            else if (UnityPlatformHelper.IsIos)
            {
                installMessage += "Would you like to open the App Store to update the app?";
            }
            else
            {
                GetPathToPortalLauncher();
                installMessage += "Would you like to open Modest Tree Portal to update the app?";
            }

            if (await _entryPointPopupHelper.ShowUpdatePopup(installMessage, currentVersionString, versionToUpdateString))
            {
                InstallXplorerPlayerUpdate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses the online id with surrounding spaces allowed and the invariant culture, so " 42
        /// " gives 42 while "abc" reports an error and returns false. The left popup button is
        /// "Yes", which runs the sync and returns its result; any other choice returns false.
        /// </summary>
        async Task<bool> PromptToSyncProject(ProjectSelector.ProjectModel project)
        {
            int projectId = -1;
            if (!Int32.TryParse(project.OnlineId.Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out projectId))
            {
                SetStatusText("Failed to parse the selected project's project ID", true);
                Log.Error("Tried to select a project with a non-integer parsable projectId '{0}'", project.OnlineId);
                return false;
            }

            var syncPopupResult = await _entryPointPopupHelper.GetChoiceAsync(
                "Sync Project",
                "Would you like to check a newer version of",
                "{0}?".Fmt(project.Name.Value), 
                "Yes", "No");

            if (syncPopupResult == ProjectPromptTwoButtonPopup.SelectedActions.Left)
            {
                return await SyncProjectData(project.LocalPath.Value, project.Name.Value, projectId);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Mobile opens the store page; standalone starts the launcher executable when it exists
        /// and otherwise opens the host of ApiUrl in the browser. Other platforms do nothing.
        /// </summary>
        void InstallXplorerPlayerUpdate()
        {
            if (UnityPlatformHelper.IsAndroid)
            {
                Application.OpenURL("market://details?id=YOUR_ANDROID_APP_ID");
            }
            else if (UnityPlatformHelper.IsIos)
            {
                Application.OpenURL("itms-apps://itunes.apple.com/app/YOUR_IOS_APP_ID");
            }
            else if (UnityPlatformHelper.IsStandalone)
            {
                string path = GetPathToPortalLauncher();

                if (File.Exists(path))
                {
                    var p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = path;
                    p.Start();
                }
                else
                {
                    Application.OpenURL(UrlUtil.GetHost(ApiUrl, true, true));
                }
            }
        }

        /// <summary>
        /// Resolves two folders above Application.dataPath and then into the launcher folder, e.g.
        /// a data path of C:\Apps\Player\Player_Data gives C:\Apps\Modest 3D Portal\Modest 3D
        /// Portal.exe.
        /// </summary>
        string GetPathToPortalLauncher()
        {
            return Path.GetFullPath(Path.Combine(Application.dataPath, @"..\..\Modest 3D Portal\Modest 3D Portal.exe"));
        }

        /// <summary>
        /// Reads the current colour and model values from the avatar screen and sends them to the
        /// server; without an API URL nothing is sent. HideScreen starts this without awaiting it.
        /// </summary>
        async Task SaveAvatarSettings()
        {
            if (String.IsNullOrEmpty(ApiUrl))
            {
                return;
            }
            
            PortalHelper.UserProfile.AvatarColors avatarColors = new PortalHelper.UserProfile.AvatarColors
            {
                DroidEyesHumanAccessory = _avatarSettingsScreen.DroidEyesHumanAccessory.Value,
                DroidBodyHumanShirt = _avatarSettingsScreen.DroidBodyHumanShirt.Value,
                DroidAccentHumanSuit = _avatarSettingsScreen.DroidAccentHumanSuit.Value,
                HumanHair = _avatarSettingsScreen.HumanHair.Value,
                HumanSkin = _avatarSettingsScreen.HumanSkin.Value
            };

            await _portalHelper.SetAvatarSettings(avatarColors, _avatarSettingsScreen.SelectedModel.Value);
        }

        /// <summary>
        /// Clears the avatar screen when there is no token, no user or no profile. The token is
        /// checked after each server call, so a refresh superseded by a newer UpdateUserData throws
        /// before touching the screen.
        /// </summary>
        protected async Task UpdateUserAvatarSettings(CancellationToken token)
        {
            if(String.IsNullOrEmpty(UserToken))
            {
                _avatarSettingsScreen.ClearAvatarSettings();
                return;
            }

            PortalHelper.User user = await _portalHelper.GetCurrentUser(UserToken);
            token.ThrowIfCancellationRequested();
            if(user == null)
            {
                _avatarSettingsScreen.ClearAvatarSettings();
                return;
            }

            PortalHelper.UserProfile userProfile = await _portalHelper.GetUserProfile(user.id);
            token.ThrowIfCancellationRequested();
            if (userProfile == null)
            {
                _avatarSettingsScreen.ClearAvatarSettings();
                return;
            }

            _avatarSettingsScreen.SetAvatarSettings(userProfile);
        }
        #endregion

        #region Frontend View Functions
        /// <summary>
        /// Hides the previous screen before showing the new one; None shows nothing, and
        /// LaunchCheck or Launch throw because they have no screen.
        /// </summary>
        void ShowScreen(FrontendView screen)
        {
            HideScreen(_currentScreen);
            switch (screen)
            {
                case FrontendView.ShowServerSelect:
                    ShowServerSelect();
                break;
                case FrontendView.ShowProxySettings:
                    ShowProxySettings();
                    break;
                case FrontendView.ShowLogin:
                    ShowLogin();
                    break;
                case FrontendView.ShowAccountRegister:
                    ShowAccountRegister();
                    break;
                case FrontendView.ShowPasswordReset:
                    ShowPasswordReset();
                    break;
                case FrontendView.ShowProjects:
                    ShowProjects();
                    break;
                case FrontendView.ShowInvites:
                    ShowInvites();
                    break;
                case FrontendView.ShowSettings:
                    ShowSettings();
                    break;
                case FrontendView.ShowAvatarSettings:
                    ShowAvatarSettings();
                    break;
                case FrontendView.None:
                    break;
                default:
                    throw new Exception("Frontend task '{0}' does not have a screen to show".Fmt(screen));
            }

            // Only the four menu screens get the top layer; the login-side screens never show it.
            if(_useToplayer)
            {
                switch (screen)
                {
                    case FrontendView.ShowProjects:
                    case FrontendView.ShowInvites:
                    case FrontendView.ShowSettings:
                    case FrontendView.ShowAvatarSettings:
                        ShowToplayer(screen);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Leaving server select saves the skip flag, so the next start goes from no user straight
        /// to login. Leaving avatar settings pushes the edited avatar to the server in the
        /// background.
        /// </summary>
        void HideScreen(FrontendView screen)
        {
            switch (screen)
            {
                case FrontendView.ShowServerSelect:
                    _serverSelectScreen.Hide();
                    SkipServerSelectScreen();
                    break;
                case FrontendView.ShowProxySettings:
                    _proxySettingsScreen.Hide();
                    break;
                case FrontendView.ShowLogin:
                    _loginHandler.Hide();
                    break;
                case FrontendView.ShowAccountRegister:
                    _accountRegisterScreen.Hide();
                    break;
                case FrontendView.ShowPasswordReset:
                    _passwordResetScreen.Hide();
                    break;
                case FrontendView.ShowProjects:
                    _projectSelector.Hide();
                    break;
                case FrontendView.ShowInvites:
                    _invitesScreen.Hide();
                    break;
                case FrontendView.ShowSettings:
                    _settingsScreen.Hide();
                    break;
                case FrontendView.ShowAvatarSettings:
                    _asyncProcessor.Process(SaveAvatarSettings());
                    _avatarSettingsScreen.Hide();
                    break;
                case FrontendView.None:
                    break;
            }

            // The top layer is hidden and its sidebar button deselected on every hide;
            // ShowToplayer shows it again for the next menu screen.
            if (_useToplayer)
            {
                _topLayer.Hide();
                _topLayer.HideSubMenus();

                switch (screen)
                {
                    case FrontendView.ShowProjects:
                        _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Projects, false);
                        break;
                    case FrontendView.ShowInvites:
                        _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Invites, false);
                        break;
                    case FrontendView.ShowSettings:
                        _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Settings, false);
                        break;
                    case FrontendView.ShowAvatarSettings:
                        _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.AvatarSettings, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the screen and returns the view picked on it. _currentScreen is set only after
        /// ShowScreen so ShowScreen still hides the previous screen. Avatar settings and None have
        /// no screen task; avatar settings can end only through the top layer or the token.
        /// </summary>
        async Task<FrontendView> GetFrontendViewResult(CancellationToken token, FrontendView nextScreen)
        {
            ShowScreen(nextScreen);
            _currentScreen = nextScreen;

            Task completedTask = null;
            Task<FrontendView> nextScreenTask = null;
            Task<FrontendView> topLayerTask = null;

            switch (nextScreen)
            {
                case FrontendView.ShowServerSelect:
                    nextScreenTask = ServerSelectViewTask(token);
                    break;
                case FrontendView.ShowProxySettings:
                    nextScreenTask = ProxySettingsViewTask(token);
                    break;
                case FrontendView.ShowLogin:
                    nextScreenTask = LoginViewTask(token);
                    break;
                case FrontendView.ShowAccountRegister:
                    nextScreenTask = AccountRegisterTask(token);
                    break;
                case FrontendView.ShowPasswordReset:
                    nextScreenTask = PasswordResetViewTask(token);
                    break;
                case FrontendView.ShowProjects:
                    nextScreenTask = ProjectsViewTask(token);
                    break;
                case FrontendView.ShowInvites:
                    nextScreenTask = InvitesViewTask(token);
                    break;
                case FrontendView.ShowSettings:
                    nextScreenTask = SettingsViewTask(token);
                    break;
                case FrontendView.None:
                case FrontendView.ShowAvatarSettings:
                    break;
                default:
                    throw new Exception("Frontend screen '{0}' does not have an async show function".Fmt(nextScreen));
            }

            if (_useToplayer)
            {
                switch (nextScreen)
                {
                    case FrontendView.ShowProjects:
                    case FrontendView.ShowInvites:
                    case FrontendView.ShowSettings:
                    case FrontendView.ShowAvatarSettings:
                        topLayerTask = TopLayerViewTask(token);
                        break;
                    default:
                        break;
                }
            }

            // Null tasks are filtered out because Task.WhenAny rejects null elements; the token
            // task is always present, so the list is never empty.
            completedTask = await Task.WhenAny(new Task[] { nextScreenTask, topLayerTask, token.AsTask() }
                .Where(task =>
                {
                    return task != null;
                }));

            if (completedTask == nextScreenTask)
            {
                SetStatusText();
                return nextScreenTask.Result;
            }
            else if (completedTask == topLayerTask)
            {
                SetStatusText();
                return topLayerTask.Result;
            }
            else
            {
                // When the token wins, the same view is returned; the runner's loop has already
                // moved on in that case, so the value is not used for navigation.
                return nextScreen;
            }
        }

        #region TopLayer/SideBar Functions
        /// <summary>
        /// Loops until a sidebar choice yields a view; choices that only change the top layer or
        /// show an error wait again, and the exit button prompts and waits again. Only the token
        /// ends the loop with None.
        /// </summary>
        async Task<FrontendView> TopLayerViewTask(CancellationToken token)
        {
            while (true)
            {
                Task<TopLayer.Choices> topLayerButtonTask = _topLayer.SelectedChoiceStream.AsTask();
                Task exitButtonPressedTask = _topLayer.ExitButtonPressedSubject.AsTask();

                Task completedTask = await Task.WhenAny(topLayerButtonTask, exitButtonPressedTask, token.AsTask());
                if (completedTask == topLayerButtonTask)
                {
                    switch (topLayerButtonTask.Result)
                    {
                        case TopLayer.Choices.ProjectsSidebar:
                            return FrontendView.ShowProjects;
                        case TopLayer.Choices.InvitesSidebar:
                            if (!_isMultiplayerEnabled)
                            {
                                SetStatusText("Multiplayer features not active on this server", true);
                                break;
                            }

                            return FrontendView.ShowInvites;
                        case TopLayer.Choices.SettingsSidebar:
                            return FrontendView.ShowSettings;
                        case TopLayer.Choices.AvatarSettingsSidebar:
                            if (!_isMultiplayerEnabled)
                            {
                                SetStatusText("Multiplayer features not active on this server", true);
                                break;
                            }

                            return FrontendView.ShowAvatarSettings;
                        // Without a login the username header leads to the login screen; with one
                        // it toggles the header sub-menu and keeps waiting.
                        case TopLayer.Choices.UsernameHeader:
                            // If player is not logged in, we should show login screen when the top player username is click.
                            // Otherwise, we should simply toggle the sub-menu.
                            if (!IsLoggedIn())
                            {
                                return FrontendView.ShowLogin;
                            }
                            else
                            {
                                _topLayer.IsHeaderSubMenuVisible = !_topLayer.IsHeaderSubMenuVisible;
                            }
                            break;
                        case TopLayer.Choices.Logout:
                            // A valid license is handed back to the server in the background
                            // before the logout clears the identity.
                            if(_licenseHelper.IsLicenseValid)
                            {
                                _asyncProcessor.Process(_licenseHelper.ReturnLicense(PortalHelper.ApiUrl, _licenseHelper.License));
                            }

                            OnSuccesfulLogout();
                            return FrontendView.ShowLogin;
                        default:
                            break;
                    }

                    continue;
                }

                if (completedTask == exitButtonPressedTask)
                {
                    await PromptToExit();
                    continue;
                }

                break;
            }

            return FrontendView.None;
        }

        /// <summary>
        /// Logged-out users see a prompt in place of a username. Each menu screen shows the top
        /// layer with its own sidebar button highlighted and header text; other views throw because
        /// they have no top-layer layout.
        /// </summary>
        void ShowToplayer(FrontendView screen)
        {
            _topLayer.Username = IsLoggedIn() ? UserId : "Return to Log In Screen";

            switch (screen)
            {
                case FrontendView.ShowProjects:
                    _topLayer.Show();
                    _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Projects, true);
                    _topLayer.Header = "Create Room";
                    break;
                case FrontendView.ShowInvites:
                    _topLayer.Show();
                    _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Invites, true);
                    _topLayer.Header = "Join Room";
                    break;
                case FrontendView.ShowSettings:
                    _topLayer.Show();
                    _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.Settings, true);
                    _topLayer.Header = "Settings";
                    break;
                case FrontendView.ShowAvatarSettings:
                    _topLayer.Show();
                    _topLayer.SetSelectedSidebarButton(TopLayer.SidebarButton.AvatarSettings, true);
                    _topLayer.Header = "Avatar Settings";
                    break;
                default:
                    throw new Exception("Frontend task '{0}' does not have a screen to show".Fmt(screen));
            }
        }
        #endregion
        
        #region ServerSelect Functions
        /// <summary>
        /// Continue saves the typed address as the new ApiUrl and goes to login; the proxy button
        /// opens proxy settings; quit only prompts and keeps waiting. The token ends the loop with
        /// None.
        /// </summary>
        async Task<FrontendView> ServerSelectViewTask(CancellationToken token)
        {
            while (true)
            {
                Task continueButtonPressed = _serverSelectScreen.ContinueButtonPressedSubject.AsTask();
                Task quitButtonPressed = _serverSelectScreen.QuitButtonPressedSubject.AsTask();
                Task proxyButtonPressed = _serverSelectScreen.ProxyButtonPressedSubject.AsTask();

                var completedTask = await Task.WhenAny(continueButtonPressed, quitButtonPressed, proxyButtonPressed, token.AsTask());

                if (completedTask == continueButtonPressed)
                {
                    ApiUrl = _serverSelectScreen.GetInputtedAddress();
                    _portalHelper.SaveApiUrl(ApiUrl);
                    return FrontendView.ShowLogin;
                }

                if (completedTask == quitButtonPressed)
                {
                    await PromptToExit();
                    continue;
                }

                if (completedTask == proxyButtonPressed)
                {
                    return FrontendView.ShowProxySettings;
                }

                break;
            }

            return FrontendView.None;
        }

        /// <summary>
        /// Fills the fields from the current ApiUrl so the user starts from the address in use.
        /// </summary>
        void ShowServerSelect()
        {
            Assert.That(_serverSelectScreen != null, "Server select screen not included into frontend");
            
            _serverSelectScreen.ServerNameField = _portalHelper.ServerAddressToName(ApiUrl);

            _serverSelectScreen.ServerUrlField = ApiUrl;
            _serverSelectScreen.Show();
        }
        #endregion

        #region ProxySettings Functions
        /// <summary>
        /// Continue writes the fields into the handler, into the shared scene proxy settings and
        /// into the saved proxy details, then goes to login; quit prompts and keeps waiting.
        /// </summary>
        async Task<FrontendView> ProxySettingsViewTask(CancellationToken token)
        {
            while (true)
            {
                Task continueButtonPressed = _proxySettingsScreen.ContinueButtonPressedSubject.AsTask();
                Task quitButtonPressed = _proxySettingsScreen.QuitButtonPressedSubject.AsTask();

                var completedTask = await Task.WhenAny(continueButtonPressed, quitButtonPressed, token.AsTask());

                if (completedTask == continueButtonPressed)
                {
                    _proxyDomain = _proxySettingsScreen.DomainField;
                    _proxyPort = _proxySettingsScreen.PortField;
                    _proxyUsername = _proxySettingsScreen.UsernameField;
                    _proxyPassword = _proxySettingsScreen.PasswordField;

                    var proxySettings = ProductSceneSettings.GetSceneSettings().Proxy;
                    proxySettings.Url = "{0}:{1}".Fmt(_proxyDomain, _proxyPort);
                    proxySettings.Username = _proxyUsername;
                    proxySettings.Password = _proxyPassword;

                    _jsonWebServiceProxy.SaveProxyDetails(proxySettings.Url, proxySettings.Username, proxySettings.Password);

                    return FrontendView.ShowLogin;
                }

                if (completedTask == quitButtonPressed)
                {
                    await PromptToExit();
                    continue;
                }

                break;
            }
            
            return FrontendView.None;
        }

        /// <summary>
        /// Pre-fills the fields from the handler's proxy strings so an unchanged Continue keeps the
        /// current proxy.
        /// </summary>
        void ShowProxySettings()
        {
            Assert.That(_proxySettingsScreen != null, "Proxy settings screen not included into frontend");

            _proxySettingsScreen.DomainField = _proxyDomain;
            _proxySettingsScreen.PortField = _proxyPort;
            _proxySettingsScreen.UsernameField = _proxyUsername;
            _proxySettingsScreen.PasswordField = _proxyPassword;
            _proxySettingsScreen.Show();
        }
        #endregion

        #region Login Functions
        /// <summary>
        /// Handles every login screen action. Each pass subscribes to all button streams before any
        /// automatic login fires, so the attempt raised by AttemptLogin is caught by the
        /// already-created task; autoLogin remembers that this pass started the attempt after the
        /// flag is cleared.
        /// </summary>
        async Task<FrontendView> LoginViewTask(CancellationToken token)
        {
            while (true)
            {
                Task attemptLoginTask = _loginHandler.AttemptLoginSubject.AsTask();
                Task skipLoginTask = _loginHandler.SkipLoginSubject.AsTask();
                Task registerTask = _loginHandler.RegisterButtonPressedSubject.AsTask();
                Task forgotPasswordTask = _loginHandler.ForgotPasswordButtonPressedSubject.AsTask();
                Task goToSettings = _loginHandler.GoToSettings.AsTask();
                Task quitButtonPressed = _loginHandler.QuitButtonPressedSubject.AsTask();

                bool autoLogin = _autoLoginAttempt;

                if (_autoLoginAttempt)
                {
                    _autoLoginAttempt = false;
                    _loginHandler.UsernameField = UserId;
                    _loginHandler.PasswordField = _passwordParameter;
                    _loginHandler.RememberMeCheck = true;

                    _loginHandler.AttemptLogin();
                    _passwordParameter = null;
                }
                else
                {
                    // Only a manual pass releases the loading screen; an automatic attempt keeps
                    // it up so the hidden login screen is never seen on success.
                    _loadingSceneLoader.SetForceLoadingScreenVisibility(false);
                    _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
                }

                var completedTask = await Task.WhenAny(attemptLoginTask, skipLoginTask, registerTask, forgotPasswordTask, goToSettings, quitButtonPressed, token.AsTask());

                // During an automatic attempt the loading screen is forced back up for the server
                // checks that follow.
                if (autoLogin && completedTask == attemptLoginTask)
                {
                    _loadingSceneLoader.SetForceLoadingScreenVisibility(true);
                    _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
                }

                // Login, register and password reset all need a reachable server first. A URL that
                // is not a portal API returns to server select with a message; any other failure
                // only shows the error and lets the action continue.
                if (completedTask == attemptLoginTask || completedTask == registerTask || completedTask == forgotPasswordTask)
                {
                    _loginHandler.SetStatusText("Verifying server...", false);
                    var serverResult = await _portalHelper.GetServerInfo(ApiUrl);
                    if(!serverResult.Succeeded)
                    {
                        if(serverResult.ErrorType == PortalHelper.ApiCallErrorType.NotPortalApiUrl)
                        {
                            _serverSelectScreen.SetStatusText("Enter a valid Organization", true);
                            return FrontendView.ShowServerSelect;
                        }
                        else
                        {
                            _loginHandler.SetStatusText(serverResult.ErrorMessage, true);
                        }
                    }
                }
    
                if (completedTask == attemptLoginTask)
                {
                    _loginHandler.SetInteractableState(true);

                    _loginHandler.SetStatusText("Checking credentials...", false);

                    var username = _loginHandler.UsernameField;
                    var password = _loginHandler.PasswordField;

                    // Empty fields are caught locally with a specific message and no server call,
                    // then the loop waits for the next action.
                    if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                    {
                        _loginHandler.SetStatusText("Username/Password cannot be empty");
                        continue;
                    }
                    else if (string.IsNullOrEmpty(username))
                    {
                        _loginHandler.SetStatusText("Username cannot be empty");
                        continue;
                    }
                    else if (string.IsNullOrEmpty(password))
                    {
                        _loginHandler.SetStatusText("Password cannot be empty");
                        continue;
                    }

                    // The login call carries whether a license is required and the machine key, so
                    // the server can issue a license in the same response.
                    PortalHelper.LoginResult loginResult = await _portalHelper.Login(username, password, _licenseHelper.IsLicenseRequired, _licenseHelper.MachineKey);

                    // An unconfirmed email opens the validation prompt, and the login is retried
                    // once only if validation reports success.
                    if (loginResult.IsErrorFromEmailNotConfirmed)
                    {
                        _loginHandler.SetStatusText("Waiting for email confirmation...");

                        if (await _accountValidationHelper.PromptForAccountValidation(username))
                        {
                            _loginHandler.SetStatusText("Checking credentials...");
                            loginResult = await _portalHelper.Login(username, password, _licenseHelper.IsLicenseRequired, _licenseHelper.MachineKey);
                        }
                    }

                    // No token means failure: the password is cleared and the error shown.
                    // ShowOnFailedLogin is true only after an automatic attempt, so the hidden
                    // login screen is revealed once for manual entry.
                    if (string.IsNullOrEmpty(loginResult.Token))
                    {
                        _loginHandler.PasswordField = "";
                        _loginHandler.SetInteractableState(true);

                        _loginHandler.SetStatusText(loginResult.ErrorMessage, true);

                        if (_loginHandler.ShowOnFailedLogin)
                        {
                            _loginHandler.ShowOnFailedLogin = false;
                            _loginHandler.Show();
                        }

                        continue;
                    }
                    else if(loginResult.Succeeded)
                    {
                        if(_licenseHelper.IsLicenseRequired)
                        {
                            if (!string.IsNullOrEmpty(loginResult.License))
                            {
                                await _licenseHelper.RecieveLicense(loginResult.License, ApiUrl, UserId, UserToken);
                            }
                            else
                            {
                                Log.Error("Logged in succesfully, but no license was returned.");
                                SetStatusText("Failed to get a license from the server");
                            }
                        }
                    }

                    _loginHandler.SetStatusText("Credentials accepted. Fetching user data...");
                    // The token alone does not give the id, so the user record is fetched and its
                    // id becomes UserId.
                    var getUserResults = await _portalHelper.GetCurrentUser(loginResult.Token);
                    if (getUserResults == null)
                    {
                        _loginHandler.PasswordField = "";
                        _loginHandler.SetInteractableState(true);
                        _loginHandler.SetStatusText("Failed to get user data after credentials validation", true);
                        continue;
                    }

                    UserId = getUserResults.id;
                    UserToken = loginResult.Token;

                    await UpdateUserData();

                    // Remember-me saves the user id with the password still in the field, which
                    // the next start reads back through RememberMe.
                    if (_loginHandler.RememberMeCheck)
                    {
                        _portalHelper.SaveAccountDetails(UserId, _loginHandler.PasswordField);
                    }

                    return FrontendView.LaunchCheck;
                }

                // Offline use sets a placeholder id with an empty token, forgets saved credentials
                // and refreshes user data, which clears the avatar screen since there is no token.
                if (completedTask == skipLoginTask)
                {
                    UserId = "Offline";
                    UserToken = "";

                    _portalHelper.ForgetSavedAccountDetails();

                    await UpdateUserData();

                    return FrontendView.LaunchCheck;
                }

                // Registration needs the server's field list first; on failure the login screen
                // stays and shows the error.
                if (completedTask == registerTask)
                {
                    _loginHandler.SetStatusText("Fetching registration data...");

                    var registerFields = await _portalHelper.GetRegisterFields();

                    if (registerFields == null)
                    {
                        _loginHandler.SetStatusText("Failed to get required registration fields", true);
                        continue;
                    }

                    _accountRegisterScreen.UpdateOptionalFieldsState(registerFields);

                    return FrontendView.ShowAccountRegister;
                }

                if (completedTask == forgotPasswordTask)
                {
                    return FrontendView.ShowPasswordReset;
                }

                // The settings button on the login screen leads to server select, not to the
                // settings screen.
                if (completedTask == goToSettings)
                {
                    return FrontendView.ShowServerSelect;
                }

                if (completedTask == quitButtonPressed)
                {
                    await PromptToExit();
                    continue;
                }

                break;
            }

            return FrontendView.None;
        }

        /// <summary>
        /// During an automatic login the screen stays hidden and is only shown later if that
        /// attempt fails.
        /// </summary>
        void ShowLogin()
        {
            Assert.That(_loginHandler != null, "Login screen not included into frontend");

            _loginHandler.ShowOnFailedLogin = _autoLoginAttempt;

            if (!_autoLoginAttempt)
            {
                _loginHandler.Show();
            }
        }
        #endregion

        #region Register Functions
        /// <summary>
        /// A successful registration yields the registered email, runs the validation prompt
        /// whatever its result, pre-fills the login username and returns to login. The privacy
        /// policy and quit actions keep the screen open.
        /// </summary>
        async Task<FrontendView> AccountRegisterTask(CancellationToken token)
        {
            while (true)
            {
                Task<string> successfulRegisterTask = _accountRegisterScreen.SuccessfulRegisterSubject.AsTask();
                Task returnTask = _accountRegisterScreen.ReturnToSignInSubject.AsTask();
                Task showPrivacyPolicyTask = _accountRegisterScreen.ShowPrivacyPolicySubject.AsTask();
                Task quitButtonPressed = _accountRegisterScreen.QuitButtonPressedSubject.AsTask();

                var completedTask = await Task.WhenAny(successfulRegisterTask, returnTask, showPrivacyPolicyTask, quitButtonPressed, token.AsTask());

                if (completedTask == successfulRegisterTask)
                {
                    var registeredEmail = successfulRegisterTask.Result;

                    await _accountValidationHelper.PromptForAccountValidation(registeredEmail);
                    _loginHandler.SetStatusText("Succesfully registered account");

                    _loginHandler.UsernameField = registeredEmail;

                    return FrontendView.ShowLogin;
                }

                if (completedTask == returnTask)
                {
                    return FrontendView.ShowLogin;
                }

                if (completedTask == showPrivacyPolicyTask)
                {
                    // The policy text is loaded from a Resources TextAsset named "PrivacyPolicy".
                    await _privacyPolicyHelper.ShowPrivacyPolicy(Resources.Load<TextAsset>("PrivacyPolicy"));
                    continue;
                }

                if (completedTask == quitButtonPressed)
                {
                    await PromptToExit();
                    continue;
                }

                break;
            }

            return FrontendView.None;
        }

        void ShowAccountRegister()
        {
            Assert.That(_accountRegisterScreen != null, "Account register screen not included into frontend");

            _accountRegisterScreen.Show();
        }
        #endregion

        #region PasswordReset Functions
        /// <summary>
        /// Return goes back to login; quit only prompts and keeps waiting.
        /// </summary>
        async Task<FrontendView> PasswordResetViewTask(CancellationToken token)
        {
            while (true)
            {
                Task returnTask = _passwordResetScreen.ReturnButtonPressedSubject.AsTask();
                Task quitButtonPressed = _passwordResetScreen.QuitButtonPressedSubject.AsTask();

                var completedTask = await Task.WhenAny(returnTask, quitButtonPressed, token.AsTask());

                if (completedTask == returnTask)
                {
                    return FrontendView.ShowLogin;
                }

                if (completedTask == quitButtonPressed)
                {
                    await PromptToExit();
                    continue;
                }

                break;
            }

            return FrontendView.None;
        }

        void ShowPasswordReset()
        {
            Assert.That(_passwordResetScreen != null, "Password reset screen not included into frontend");
            _passwordResetScreen.Show();
        }
        #endregion

        #region Projects Functions
        /// <summary>
        /// Multiplayer mode needs a login and the product value tested here; in that mode any
        /// previous project selection is cleared before showing.
        /// </summary>
        void ShowProjects()
        {
            Assert.That(_projectSelector != null, "Project selector screen not included into frontend");
            bool isMultiplayerProduct = (ProductSceneSettings.GetSceneSettings().ProductInfo.Product == MelleVoProduct.Xplorer);
            var isMultiplayer = IsLoggedIn() && isMultiplayerProduct;

            if (isMultiplayer)
            {
                _projectSelector.SelectedProject = null;
            }

            _projectSelector.IsMultiplayer = isMultiplayer;
            _projectSelector.IsLoggedIn = IsLoggedIn();
            _projectSelector.CanCreateLessons = !_requireLessonFile;

            _projectSelector.Show();
        }
        #endregion

        #region Invites Functions
        /// <summary>
        /// Handles joining, closing or declining a selected room and the two bulk actions. Every
        /// failure sets a status message and continues the loop, so the invites screen stays up
        /// until a join returns LaunchCheck or the token ends it.
        /// </summary>
        async Task<FrontendView> InvitesViewTask(CancellationToken token)
        {
            while (true)
            {
                Task<InvitesScreen.RoomModel> selectedRoomTask = _invitesScreen.SelectedRoomSubject.AsTask();
                Task closeAllRoomsTask = _invitesScreen.CloseAllRoomsSubject.AsTask();
                Task clearAllInvitesTask = _invitesScreen.ClearAllInvitesSubject.AsTask();

                var completedTask = await Task.WhenAny(selectedRoomTask, closeAllRoomsTask, clearAllInvitesTask, token.AsTask());

                if (completedTask == selectedRoomTask)
                {
                    InvitesScreen.RoomModel selectedRoom = selectedRoomTask.Result;
                    // The user is the host when the room's creator id equals the current UserId;
                    // this picks between closing the room and declining the invite.
                    bool isHost = selectedRoom.Room.CreatorId == UserId;
                    
                    if(_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
                    {
                        SetStatusText("Cannot join rooms without a valid license. Re-login to get a new license", true);
                        Log.Error("Cannot join rooms without a valid license. Re-login to get a new license");
                        continue;
                    }

                    // We need to check to see if we have the room's project
                    var serverProject = await GetProjectData(selectedRoom.Room.ProjectId);
                    if(serverProject == null)
                    {
                        SetStatusText("User does not have access to the project. Has the project been deleted from the server?", true);
                        Log.Error("User does not have access to the project with ID '{0}'".Fmt(selectedRoom.Room.ProjectId));
                        continue;
                    }

                    // With several local copies of the project the first saved path is used.
                    if(selectedRoom.SavedPaths.Value.Length > 1)
                    {
                        SetStatusText("There are more than one saved projects that match the room's project");
                        Log.Warn("More than one saved projects have the ID '{0}. Using the project at '{1}''".Fmt(selectedRoom.Room.Id, selectedRoom.SavedPaths.Value.First()));
                    }
                    
                    MultiplayerPromptPopup.SelectedActions popupResult;

                    popupResult = await _entryPointPopupHelper.ShowMultiplayerPopup(selectedRoom.Room.CreatorId, selectedRoom.ProjectName.Value,
                        isHost);
                    
                    // Left is the join action; Close either ends a hosted room or declines an
                    // invite, and any other result just waits again.
                    if (popupResult == LaunchPopupBase.SelectedActions.Left)
                    {
                        // Check for a version update
                        {
                            // A newer server version blocks joining: the update popup is shown and
                            // the loop waits again whether or not the user updates.
                            SetStatusText("Checking for Xplorer updates...");
                            var serverVersion = await GetProductVersionOnServer();
                            if(serverVersion != null && BuildVersionHelper.IsBehindGivenVersion(serverVersion))
                            {
                                var shouldUpdate = await ShowVersionUpdatePopup(serverVersion, false);

                                if(shouldUpdate)
                                {
                                    SetStatusText();
                                }
                                else
                                {
                                    SetStatusText("Update Xplorer to create a room", true);
                                }

                                continue;
                            }

                            SetStatusText();
                        }
                        
                        // A local copy is found by matching the recent files' online id against
                        // the room's project id.
                        ProjectSelector.RecentProjectItem savedMatchingProject = _projectSelector.GetRecentFiles()
                            .Where(project => project.OnlineId == selectedRoom.Room.ProjectId)
                            .FirstOrDefault();

                        if (savedMatchingProject == null)
                        {
                            // Without a local copy the project is downloaded; the new entry is
                            // added to the published list, the invites screen's list is refreshed,
                            // and SavedPaths is set so the path lookups below have an element.
                            var path = await DownloadProjectPath(selectedRoom.ProjectName.Value, selectedRoom.Room.ProjectId);
                            if(!String.IsNullOrEmpty(path))
                            {
                                savedMatchingProject = new ProjectSelector.RecentProjectItem
                                {
                                    FullPath = path,
                                    DisplayName = selectedRoom.ProjectName.Value,
                                    OnlineId = selectedRoom.Room.ProjectId,
                                    HeadCommit = serverProject.HeadCommit
                                };

                                _projectSelector.AddToPublishedProjectsList(savedMatchingProject);
                                _invitesScreen.PublishedProjects = _projectSelector.GetRecentFiles().ToList();

                                selectedRoom.SavedPaths.Value = new string[] {path};
                            }
                            else
                            {
                                SetStatusText("You do not have the room's project", true);
                                continue;
                            }
                        }

                        var projectId = -1;
                        // The project id must parse as an integer, with surrounding spaces
                        // allowed, for the sync call.
                        if (!int.TryParse(selectedRoom.Room.ProjectId, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out projectId))
                        {
                            SetStatusText("User does not have access to the project. Has the project been deleted from the server?", true);
                            Log.Error("Failed to parse the projectId '{0}' as an int".Fmt(selectedRoom.Room.ProjectId));
                            continue;
                        }
                        
                        // A missing or different head commit means the local copy is out of date;
                        // joining waits for a successful sync, after which the new head commit is
                        // recorded in the published list.
                        if (String.IsNullOrEmpty(savedMatchingProject.HeadCommit) || savedMatchingProject.HeadCommit != serverProject.HeadCommit)
                        {
                            if(!await SyncProjectData(selectedRoom.SavedPaths.Value.First(), selectedRoom.ProjectName.Value, projectId))
                            {
                                SetStatusText("Project needs to be updated before joining the room", true);
                                continue;
                            }
                            savedMatchingProject.HeadCommit = serverProject.HeadCommit;
                            _projectSelector.AddToPublishedProjectsList(savedMatchingProject);
                        }
                        
                        SetStatusText("Joining room...");
                        // The room id and project path set here are what the launch uses once
                        // PreLaunchCheck resolves LaunchCheck.
                        _roomId = selectedRoom.Room.Id;
                        _path = selectedRoom.SavedPaths.Value.First();

                        return FrontendView.LaunchCheck;
                    }
                    else if (popupResult == LaunchPopupBase.SelectedActions.Close)
                    {
                        if (isHost)
                        {
                            SetStatusText("Closing hosted room...");
                            await CloseRoom(selectedRoom.Room.Id);
                        }
                        else
                        {
                            SetStatusText("Declining invite...");
                            await DeclineInvite(selectedRoom.Room.Id);
                        }
                        
                        // The rooms list is reloaded after either action so the closed or declined
                        // room disappears.
                        await _invitesScreen.UpdateRoomsList();
                    }

                    continue;
                }

                if (completedTask == closeAllRoomsTask)
                {
                    // Choice 0 is "Close all"; cancelling leaves the rooms as they are.
                    var closeAllResult = await _popupHandler.GetChoiceAsync("Close all created rooms", "This action will close all currently hosted rooms\n", new[] { "Close all", "Cancel" });

                    if (closeAllResult == 0)
                    {
                        SetStatusText("Closing all rooms...");
                        await CloseAllRooms();
                        await _invitesScreen.UpdateRoomsList();
                        SetStatusText();
                    }

                    continue;
                }

                if (completedTask == clearAllInvitesTask)
                {
                    // Choice 0 is "Clear all"; cancelling leaves the invites as they are.
                    var closeAllResult = await _popupHandler.GetChoiceAsync("Clear all invites", "This action will clear all invites\n", new[] { "Clear all", "Cancel" });

                    if (closeAllResult == 0)
                    {
                        SetStatusText("Clearing all invites...");
                        await DeclineAllInvites();
                        await _invitesScreen.UpdateRoomsList();
                        SetStatusText();
                    }

                    continue;
                }

                break;
            }

            return FrontendView.None;
        }

        void ShowInvites()
        {
            Assert.That(_invitesScreen != null, "Invites screen not included into frontend");
            // The invites screen gets the current recent files so it can show which rooms'
            // projects exist locally.
            _invitesScreen.PublishedProjects = _projectSelector.GetRecentFiles().ToList();
            _invitesScreen.Show();
        }
        #endregion

        #region Settings Functions
        /// <summary>
        /// Handles a server URL change, a VR preference change and a reset to the initial server. A
        /// URL change logs out and returns to login only when the new server answers; a failure
        /// keeps the settings screen.
        /// </summary>
        async Task<FrontendView> SettingsViewTask(CancellationToken token)
        {
            while (true)
            {
                Task serverUrlChanged = _settingsScreen.ServerUrlChanged.AsTask();
                Task defaultVrModeChanged = _settingsScreen.DefaultVrModeChanged.AsTask();
                Task resetSavedServerTask = _settingsScreen.ResetSavedServerSubject.AsTask();

                var completedTask = await Task.WhenAny(serverUrlChanged, defaultVrModeChanged, resetSavedServerTask, token.AsTask());

                if (completedTask == serverUrlChanged)
                {
                    SetStatusText("Trying to connect to the server...");

                    var proxySettings = ProductSceneSettings.GetSceneSettings().Proxy;

                    // Preempt the connection info's used in the call to the server JUST FOR THIS CALL so that
                    // we can verify if the user can connect with the new server address and proxy parameters
                    proxySettings.Url = "{0}:{1}".Fmt(_settingsScreen.ProxyDomain, _settingsScreen.ProxyPort);
                    // The shared proxy settings are overwritten before the test call and restored
                    // from the handler's fields if it fails, so a failed test leaves the previous
                    // proxy in force.
                    proxySettings.Username = _settingsScreen.ProxyUsername;
                    proxySettings.Password = _settingsScreen.ProxyPassword;

                    var serverResult = await _portalHelper.GetServerInfo(_settingsScreen.ServerUrl);
                    if (serverResult.Succeeded)
                    {
                        // Only a successful test adopts the typed proxy values into the handler.
                        _proxyDomain = _settingsScreen.ProxyDomain;
                        _proxyPort = _settingsScreen.ProxyPort;
                        _proxyUsername = _settingsScreen.ProxyUsername;
                        _proxyPassword = _settingsScreen.ProxyPassword;

                        if(_licenseHelper.IsLicenseValid)
                        {
                            // A valid license belongs to the old server, so it is returned there
                            // in the background before ApiUrl changes.
                            _asyncProcessor.Process(_licenseHelper.ReturnLicense(PortalHelper.ApiUrl, _licenseHelper.License));
                        }

                        SetStatusText("Connected to the server. Returning to login screen");
                        // Trailing characters listed in UrlUtil.PathSeparators are trimmed before
                        // saving, e.g. an address ending in "/api/" is stored ending in "/api"
                        // when "/" is among them.
                        ApiUrl = _settingsScreen.ServerUrl.TrimEnd(UrlUtil.PathSeparators);

                        _portalHelper.SaveApiUrl(ApiUrl);

                        OnSuccesfulLogout();
                        return FrontendView.ShowLogin;
                    }

                    proxySettings.Url = "{0}:{1}".Fmt(_proxyDomain, _proxyPort);
                    proxySettings.Username = _proxyUsername;
                    proxySettings.Password = _proxyPassword;

                    SetStatusText(serverResult.ErrorMessage, true);

                    continue;
                }

                if (completedTask == defaultVrModeChanged)
                {
                    // Only the saved VR preference changes; the screen stays open.
                    _vrSelectionHandler.SavedPreference = _settingsScreen.VrPreference;
                    continue;
                }

                if(completedTask == resetSavedServerTask)
                {
                    // Falls back to the built-in default address when the settings have no initial
                    // URL.
                    string initialApiUrl = ProductSceneSettings.GetSceneSettings().Server.InitialApiUrl;

                    if (String.IsNullOrEmpty(initialApiUrl))
                    {
                        initialApiUrl = "https://app.modesttree.example/api";
                    }

                    // Resetting to the URL already in use only reports it and resets the field,
                    // with no logout.
                    if (ApiUrl == initialApiUrl)
                    {
                        SetStatusText("already connected to '{0}'".Fmt(ApiUrl));

                        _settingsScreen.ServerUrl = ApiUrl;
                        continue;
                    }

                    if (_licenseHelper.IsLicenseValid)
                    {
                        _asyncProcessor.Process(_licenseHelper.ReturnLicense(PortalHelper.ApiUrl, _licenseHelper.License));
                    }

                    ApiUrl = initialApiUrl;

                    // The saved URL is forgotten, so the next start takes ApiUrl from settings or
                    // the default again.
                    _portalHelper.ForgetSavedApiUrl();

                    OnSuccesfulLogout();
                    return FrontendView.ShowLogin;
                }

                break;
            }

            return FrontendView.None;
        }

        /// <summary>
        /// Fills every field from the current state so an unchanged submission tests the server and
        /// proxy already in use.
        /// </summary>
        void ShowSettings()
        {
            Assert.That(_settingsScreen != null, "Settings screen not included into frontend");

            _settingsScreen.ServerUrl = ApiUrl;
            _settingsScreen.ProxyDomain = _proxyDomain;
            _settingsScreen.ProxyPort = _proxyPort;
            _settingsScreen.ProxyUsername = _proxyUsername;
            _settingsScreen.ProxyPassword = _proxyPassword;
            _settingsScreen.VrPreference = _vrSelectionHandler.SavedPreference;

            _settingsScreen.Show();
        }

        void ShowAvatarSettings()
        {
            Assert.That(_avatarSettingsScreen != null, "Avatar settings screen not included into frontend");

            _avatarSettingsScreen.Show();
        }
        #endregion

        #region Event Functions
        /// <summary>
        /// Clears the identity, the login fields and the saved credentials, then refreshes user
        /// data in the background, which clears the avatar screen because the token is now empty.
        /// </summary>
        protected virtual void OnSuccesfulLogout()
        {
            UserId = "";
            UserToken = "";

            _loginHandler.ResetFields();

            _portalHelper.ForgetSavedAccountDetails();

            _asyncProcessor.Process(UpdateUserData());
        }
        #endregion
        #endregion

        #region Abstract Functions
        /// <summary>
        /// Must assign the screen fields that the Show methods assert on; it runs at the end of
        /// InitializeUI.
        /// </summary>
        protected abstract void InitializeSubviews();
        /// <summary>
        /// Returns Launch to start right away, or the screen the runner should show; the runner
        /// calls it both at startup and whenever a screen returns LaunchCheck.
        /// </summary>
        protected abstract Task<FrontendView> PreLaunchCheck();
        /// <summary>
        /// Called at most once per runner, just before the runner stops.
        /// </summary>
        protected abstract void Launch();

        protected abstract List<string> GetLessonList(string fullProjectPath);
        #endregion

        #region Events
        /// <summary>
        /// Keeps the login screen's server name in step with ApiUrl; it reads the ApiUrl property
        /// rather than the argument.
        /// </summary>
        protected virtual void OnApiUrlChanged(string apiUrl)
        {
            _loginHandler.DisplayedServerName = _portalHelper.ServerAddressToName(ApiUrl);
        }
        #endregion

        /// <summary>
        /// Cancels any earlier refresh before starting a new one, so only the latest call can write
        /// into the avatar screen.
        /// </summary>
        protected virtual async Task UpdateUserData()
        {
            _updateUserDataCancelToken?.Cancel();
            _updateUserDataCancelToken = new CancellationTokenSource();
            CancellationToken cancelToken = _updateUserDataCancelToken.Token;

            await UpdateUserAvatarSettings(cancelToken);
        }

        #region Nested Classes
        /// <summary>
        /// None is the default and shows no screen; LaunchCheck and Launch are runner actions, not
        /// screens, and Launch ends the runner's loop.
        /// </summary>
        public enum FrontendView
        {
            None,
            ShowServerSelect,
            ShowProxySettings,
            ShowLogin,
            ShowAccountRegister,
            ShowPasswordReset,
            ShowProjects,
            ShowInvites,
            ShowSettings,
            ShowAvatarSettings,
            LaunchCheck,
            Launch,
        }

        /// <summary>
        /// Controls of the created menu UI, bound by tag name through the UiTag attributes, with
        /// Root marked as the UI root; InitializeUI stretches Root to fill the menu canvas.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get; private set;
            }

            [UiTag("ServerSelectScreen")]
            public MgMonoControl ServerSelectScreen
            {
                get; private set;
            }

            [UiTag("ProxySettingsScreen")]
            public MgMonoControl ProxySettingsScreen
            {
                get; private set;
            }

            [UiTag("LoginScreen")]
            public MgMonoControl LoginScreen
            {
                get; private set;
            }

            [UiTag("AccountRegisterScreen")]
            public MgMonoControl AccountRegisterScreen
            {
                get; private set;
            }

            [UiTag("PasswordResetScreen")]
            public MgMonoControl PasswordResetScreen
            {
                get; private set;
            }

            [UiTag("HomeScreen")]
            public MgMonoControl HomeScreen
            {
                get; private set;
            }

            [UiTag("ProjectsScreen")]
            public MgMonoControl ProjectsScreen
            {
                get; private set;
            }

            [UiTag("InvitesScreen")]
            public MgMonoControl InvitesScreen
            {
                get; private set;
            }

            [UiTag("SettingsScreen")]
            public MgMonoControl SettingsScreen
            {
                get; private set;
            }

            [UiTag("AvatarSettingsScreen")]
            public MgMonoControl AvatarSettingsScreen
            {
                get; private set;
            }

            [UiTag("LessonsScreen")]
            public MgMonoControl LessonsScreen
            {
                get; private set;
            }

            [UiTag("EntryPointOverlay")]
            public MgMonoControl EntryPointOverlay
            {
                get; private set;
            }
        }

        /// <summary>
        /// Holder for a single FrontendView value.
        /// </summary>
        public class FrontendState
        {
            public FrontendView View;
        }
        #endregion
    }
}
