/*
 * Runs the explorer player's front end. It builds the sub-screens, decides which view to open
 * before launch, and joins the multiplayer game client, the voice client and the web portal
 * together. PreLaunchCheck checks the login and the project path. In multiplayer it connects
 * through ConnectToServer and then waits on a task that OnLessonChanged completes when the server
 * names the lesson. Client errors and disconnects lead to a feedback popup that reloads the front
 * end. A polling loop started in InitializeSubviews checks invites about every five seconds, and
 * Dispose cancels that loop and removes the client event handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Fills in the base handler's hooks for multiplayer rooms, online projects, invites and lesson
    /// launch, using the portal helper for web calls and ExplorerClient for the live session.
    /// </summary>
    public class ExplorerPlayerFrontendHandler : FrontendProductHandler
    {
        ExplorerClient _client;
        SerializationManager _serializationManager;
        IVoipClient _voipClient;
        IUiFactory _frontendFactory;
        PortalHelper _portalHelper;
        VrSelectionHandler _vrSelectionHandler;
        EntryPointPopupHelper _entryPointPopupHelper;
        ProjectDownloadHelper _projectDownloadHelper;

        SignalBus _signalBus;
        ICommonPopupHandler _popupHandler;
        ISceneLoader _sceneLoader;
        LoginHandler.Factory _loginHandlerFactory;
        ServerSelectScreen.Factory _serverSelectScreenFactory;
        ProxySettingsScreen.Factory _proxySettingsScreenFactory;
        AccountRegisterScreen.Factory _accountRegisterScreenFactory;
        PasswordResetScreen.Factory _passwordResetScreenFactory;
        ProjectSelector.Factory _projectSelectorFactory;
        InvitesScreen.Factory _invitesScreenFactory;
        FeedbackScreen _feedbackScreen;
        HomeScreen.Factory _homeScreenFactory;

        SettingsScreen.Factory _settingsScreenFactory;
        AvatarSettingsScreen.Factory _avatarSettingsScreenFactory;

        TopLayer.Factory _topLayerFactory;
        FileManifestCache _fileManifestCache;
        DevicePermissionManager _devicePermissionManager;

        ExplorerPlayerFrontendLauncher _frontendLauncher;

        /// <summary>
        /// Debug connection values, read by ConnectToServer only when the room id is null or
        /// "test".
        /// </summary>
        Settings _settings;
        [Serializable]
        public class Settings
        {
            public string DebugRoomId, DebugUserId, DebugServerAddress;
        }

        /// <summary>
        /// Key of the lesson file to launch. It is set from the -f file in PreLaunchCheck or from
        /// the server's LessonChanged message, and it is passed to the launcher in TryLaunchAsync.
        /// </summary>
        Guid _fileKey;

        /// <summary>
        /// Room returned by the portal in ConnectToServer. OnConnected starts voice only when this
        /// is non-null, so the debug path, which never assigns it, connects no voice unless an
        /// earlier lookup left a room here.
        /// </summary>
        PortalHelper.ApiRoom _room;

        /// <summary>
        /// Start time of the latest invite check. The polling loop compares it with the current
        /// time to space its checks.
        /// </summary>
        DateTime _lastNotificationCheck;

        /// <summary>
        /// Created by the polling loop and cancelled in Dispose. UpdateUnreadNotifications also
        /// passes its token, so it must not run before the loop has started.
        /// </summary>
        CancellationTokenSource _invitePollingCancelToken;
        /// <summary>
        /// Invite list from the previous check, kept so the next check can tell whether any invites
        /// were added or removed.
        /// </summary>
        List<PortalHelper.Notification> _readInviteIds = new List<PortalHelper.Notification>();

        /// <summary>
        /// Completed by OnLessonChanged with Launch. PreLaunchCheck replaces it before each
        /// connect, so every connect waits for a fresh lesson message. Because TrySetResult is
        /// used, later messages do not complete it again.
        /// </summary>
        TaskCompletionSource<FrontendView> _awaitForServerLessonTask = new TaskCompletionSource<FrontendView>();
        /// <summary>
        /// Set once a feedback popup is shown, so the Disconnected event that follows an error or a
        /// server disconnect reason does not open a second popup.
        /// </summary>
        bool _feedbackDisplayed;
        /// <summary>
        /// Result of the microphone permission request, which is made only on the portal-room path.
        /// It stays false otherwise, so TryLaunchAsync mutes the user whenever the client is
        /// online.
        /// </summary>
        bool _microphoneAvailable;

        /// <summary>
        /// Zenject calls this injection method, which only stores the dependencies. Every screen
        /// factory used in InitializeSubviews must be assigned here first.
        /// </summary>
        [Inject]
        public void Initialize(DevicePermissionManager devicePermissionManager, ISceneLoader sceneLoader, SerializationManager serializationManager, Settings settings, ExplorerClient client, IVoipClient voipClient,
                               ServerSelectScreen.Factory serverSelectScreenFactory, LoginHandler.Factory loginHandlerFactory, AccountRegisterScreen.Factory accountRegisterScreenFactory, ProxySettingsScreen.Factory proxySettingsScreenFactory,
                               PasswordResetScreen.Factory passwordResetScreenFactory, ProjectSelector.Factory projectSelectorFactory, InvitesScreen.Factory invitesScreenFactory,
                               FeedbackScreen feedbackScreen, HomeScreen.Factory homeScreenFactory, SettingsScreen.Factory settingsScreenFactory,
                               AvatarSettingsScreen.Factory avatarSettingsScreenFactory, TopLayer.Factory topLayerFactory, PortalHelper portalHelper, FileManifestCache fileManifestCache, VrSelectionHandler vrSelectionHandler,
                               EntryPointPopupHelper entryPointPopupHelper, ProjectDownloadHelper projectDownloadHelper, ICommonPopupHandler popupHandler, ExplorerPlayerFrontendLauncher frontendLauncher)
        {
            _devicePermissionManager = devicePermissionManager;
            _client = client;
            _sceneLoader = sceneLoader;
            _serializationManager = serializationManager;
            _settings = settings;
            _voipClient = voipClient;
            _serverSelectScreenFactory = serverSelectScreenFactory;
            _loginHandlerFactory = loginHandlerFactory;
            _accountRegisterScreenFactory = accountRegisterScreenFactory;
            _proxySettingsScreenFactory = proxySettingsScreenFactory;
            _passwordResetScreenFactory = passwordResetScreenFactory;
            _projectSelectorFactory = projectSelectorFactory;
            _invitesScreenFactory = invitesScreenFactory;
            _feedbackScreen = feedbackScreen;
            _homeScreenFactory = homeScreenFactory;
            _settingsScreenFactory = settingsScreenFactory;
            _avatarSettingsScreenFactory = avatarSettingsScreenFactory;
            _topLayerFactory = topLayerFactory;
            _portalHelper = portalHelper;
            _fileManifestCache = fileManifestCache;
            _vrSelectionHandler = vrSelectionHandler;
            _entryPointPopupHelper = entryPointPopupHelper;
            _projectDownloadHelper = projectDownloadHelper;
            _popupHandler = popupHandler;
            _frontendLauncher = frontendLauncher;
        }

        public override void Initialize()
        {
            InitializeFrontend();
        }

        protected override void InitializeSubviews()
        {
            _requireLessonFile = true;
            _useOnlineProjects = true;
            _useToplayer = true;

            // Each screen is created under its own RectTransform in the view, tied to this handler
            // with AddTo, and hidden at once. The top layer shows the four-button sidebar, not the
            // two-button one.
            _topLayer = _topLayerFactory.Create(_view.EntryPointOverlay.RectTransform);
            _topLayer.ShowFourButtonSidebar = true;
            _topLayer.ShowTwoButtonSidebar = false;
            _topLayer.AddTo(this);
            _topLayer.Hide();

            _projectSelector = _projectSelectorFactory.Create(_view.ProjectsScreen.RectTransform);
            _projectSelector.AddTo(this);
            _projectSelector.Hide();

            _serverSelectScreen = _serverSelectScreenFactory.Create(_view.ServerSelectScreen.RectTransform);
            _serverSelectScreen.AddTo(this);
            _serverSelectScreen.Hide();

            _proxySettingsScreen = _proxySettingsScreenFactory.Create(_view.ProxySettingsScreen.RectTransform);
            _proxySettingsScreen.AddTo(this);
            _proxySettingsScreen.Hide();


            _loginHandler = _loginHandlerFactory.Create(_view.LoginScreen.RectTransform);
            _loginHandler.AddTo(this);
            _loginHandler.Hide();


            _accountRegisterScreen = _accountRegisterScreenFactory.Create(_view.AccountRegisterScreen.RectTransform);
            _accountRegisterScreen.AddTo(this);
            _accountRegisterScreen.Hide();

            _passwordResetScreen = _passwordResetScreenFactory.Create(_view.PasswordResetScreen.RectTransform);

            _passwordResetScreen.AddTo(this);
            _passwordResetScreen.Hide();

            _homeScreen = _homeScreenFactory.Create(_view.HomeScreen.RectTransform);
            _homeScreen.AddTo(this);
            _homeScreen.Hide();

            _invitesScreen = _invitesScreenFactory.Create(_view.InvitesScreen.RectTransform);
            // When the invites screen finishes parsing its room list, the invites are marked read.
            // The work runs through the async processor because the subscription callback is
            // synchronous.
            _invitesScreen.ParsedRoomListSubject.Subscribe(() => {
                                                                   _asyncProcessor.Process(UpdateUnreadNotifications());
                                                               }).AddTo(this);
            _invitesScreen.AddTo(this);
            _invitesScreen.Hide();

            _settingsScreen = _settingsScreenFactory.Create(_view.SettingsScreen.RectTransform);
            _settingsScreen.AddTo(this);
            _settingsScreen.Hide();

            _avatarSettingsScreen = _avatarSettingsScreenFactory.Create(_view.AvatarSettingsScreen.RectTransform);
            _avatarSettingsScreen.AddTo(this);
            _avatarSettingsScreen.Hide();

            // Every change of the unread invite count is pushed to the top layer and the home
            // screen.
            _invitecount.Subscribe(UpdateDisplayedInviteCount).AddTo(this);

            // Each handler attached here is detached in Dispose, so the two lists must stay
            // matched when one of them changes.
            _client.Connected += OnConnected;
            _client.LessonChanged += OnLessonChanged;
            _client.DisconnectRecieved += OnDisconnectRecieved;
            _client.Disconnected += OnDisconnected;
            _client.ErrorRecieved += OnErrorRecieved;
            _client.PresenterChanged += OnPresenterChanged;
            // Starts the endless invite loop. It stops only when Dispose cancels its token.
            _asyncProcessor.Process(ContinuouslyPollingInvites());
        }

        /// <summary>
        /// Logs the new presenter name and reports the command as handled to the client.
        /// </summary>
        public void OnPresenterChanged(ExCommandMessage msg)
        {
            Log.Trace("Set Presenter To {0}".Fmt(msg.Name));
            _client.CommandComplete();
        }

        /// <summary>
        /// Public entry point for the protected PreLaunchCheck.
        /// </summary>
        public Task<FrontendView> ExplorerPreLaunchCheck()
        {
            return PreLaunchCheck();
        }

        /// <summary>
        /// Chooses the first view to show. It runs the login check, then the path, manifest and
        /// license checks, then either the multiplayer connect or the single-player file or project
        /// selection, and each failure sets status text and falls back to a view.
        /// </summary>
        protected override async Task<FrontendView> PreLaunchCheck()
        {
            var result = await LoginCheck();

            // Here AccountLogin means the login check passed and the launch checks should
            // continue. Any other view from LoginCheck is returned unchanged.
            if (result != FrontendView.AccountLogin)
            {
                return result;
            }

            if (string.IsNullOrEmpty(_path))
            {
                return FrontendView.ProjectSelection;
            }

            if (!Directory.Exists(_path))
            {
                Log.Warn("Failed to launch - Path '{0}' does not exist".Fmt(_path));
                SetStatusText("Failed to launch - Path '{0}' does not exist".Fmt(_path), true);
                return FrontendView.ProjectSelection;
            }

            var fileManifest = _fileManifestCache.Lookup(_path);
            if (fileManifest == null)
            {
                Log.Warn("Failed to launch - No filemanifest found at '{0}'".Fmt(_path));
                SetStatusText("Failed to launch - No filemanifest found at '{0}'".Fmt(_path), true);
                return FrontendView.ProjectSelection;
            }

            // The project is moved to the top of the selector before the branch, so both the
            // multiplayer and the single-player paths record it.
            _projectSelector.MoveToTop(_path);

            // The multiplayer path ignores the -f file, because the server chooses the lesson
            // through LessonChanged.
            if (IsMultiPlayer())
            {
                if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
                {
                    SetStatusText("Cannot join rooms without a valid license. Re-login to get a new license", true);
                    Log.Error("Cannot join rooms without a valid license. Re-login to get a new license");
                    return FrontendView.InvitesPending;
                }

                _awaitForServerLessonTask = new TaskCompletionSource<FrontendView>();

                // ConnectToServer returns true as soon as Connect has been called, before the
                // server answers. The await then waits until OnLessonChanged sets the result to
                // Launch. A failed room lookup returns None instead.
                if (await ConnectToServer())
                {
                    return await _awaitForServerLessonTask.Task;
                }

                return FrontendView.None;
            }
            // Determine what to launch:

            if (!string.IsNullOrEmpty(_file))
            {
                // -f argument was given on command line - launch this file immediately
                var file = LocalFilePathToFileManifestEntry(fileManifest, _file);

                if (file == null)
                {
                    Log.Warn("File is not linked to a valid lesson");
                    SetStatusText("'{0}' is not linked to a valid lesson".Fmt(_file), true);
                    return FrontendView.ProjectSelection;
                }

                _fileKey = file.Key;

                return FrontendView.Launch;
            }

            // Without -f, the path is saved and the local list is refreshed, and the matching
            // project is selected with its lessons. The result is always ProjectSelection, even
            // when no project matches.
            _projectSelector.AddPathToSavedProjects(_path);
            _projectSelector.UpdateLocalProjectList();

            var proj = _projectSelector.GetProjectFromFilepath(_path);

            if (proj == null)
            {
                Log.Warn("No project found at the given directory '{0}'".Fmt(_path));
                SetStatusText("No project found at the given directory '{0}'".Fmt(_path), true);
            }
            else
            {
                _projectSelector.SelectedProject = proj;
                _projectSelector.UpdateLessonList(GetLessonList(_projectSelector.SelectedProject.LocalPath.Value));
            }

            return FrontendView.ProjectSelection;
        }

        async Task<bool> ConnectToServer()
        {
            Log.Info("Attempting to connect to a room with the following parameters:\nRoom ID: '{0}'\nAPI URL: '{1}'\nUser ID: '{2}'", _roomId, ApiUrl, UserId);
            // A null or "test" room id skips the portal and connects with the debug settings, and
            // it returns true without any microphone request.
            if (_roomId == null || _roomId == "test")
            {
                Log.Info("Joining Debug Voip server");
                _client.Connect(_settings.DebugServerAddress, 8080, _settings.DebugRoomId, _settings.DebugUserId, UserToken);
            }
            else
            {
                // Asks the portal for the room's server details. A null result is treated as a
                // failed join.
                _room = await _portalHelper.PollMultiplayerServer(_roomId);

                if (_room != null)
                {
                    Log.Info("Parsed server for room and attempting to connect to Voip server:Voip address: '{0}'Voip port: '{1}'",
                             _room.VoipAddress, _room.VoipPort);
#pragma warning disable 4014
                    _onlineProjectId = _room.ProjectId;
#pragma warning restore 4014
                    // The microphone permission is awaited before Connect, so TryLaunchAsync has
                    // the result when it decides whether to mute.
                    _microphoneAvailable = await _devicePermissionManager.RequestMicrophone();
                    // The port is narrowed to ushort, so the portal value has to lie in 0–65535 to
                    // reach the right port.
                    _client.Connect(_room.ServerAddress, (ushort)_room.ServerPort, _room.Id, UserId, UserToken);
                }
                else
                {
                    Log.Info("Parsed server for room but got null in return");

                    // The flag is reset so that OnDisconnected shows the "Disconnected" popup.
                    // Returning false makes PreLaunchCheck return None.
                    _feedbackDisplayed = false;
                    OnDisconnected();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Voice connects only after the game client reports a connection, and it uses the room's
        /// voice address and port.
        /// </summary>
        public void OnConnected()
        {
            Log.Trace("Connected");
            if (_room != null)
            {
                _voipClient.Connect(_room.VoipAddress, _room.VoipPort, UserId, "VOIP_KEY_PLACEHOLDER", _room.Id);
            }
        }

        /// <summary>
        /// Shows the generic "Disconnected" popup only when no error or disconnect reason has
        /// already shown one.
        /// </summary>
        public void OnDisconnected()
        {
            Log.Trace("Disconnected with the following current values:\n{0}", ProductSceneSettings.GetSceneSettings());
            if (!_feedbackDisplayed)
            {
                DisplayMultiplayerFeedback("Disconnected");
            }
        }

        private void OnErrorRecieved(string error)
        {
            DisplayMultiplayerFeedback(error);
        }

        private void OnDisconnectRecieved(string reason)
        {
            DisplayMultiplayerFeedback(reason);
        }

        /// <summary>
        /// Shared handler for every connection failure. It drops voice, marks the popup as shown,
        /// and offers two buttons. Both buttons save the scene settings and reload the front end,
        /// but Quit passes true as LoadFrontend's second argument, while Reconnect passes false.
        /// </summary>
        private void DisplayMultiplayerFeedback(string reason)
        {
            _voipClient.Disconnect();
            _feedbackDisplayed = true;
            _feedbackScreen.Show(MenuCanvas.RectTransform, "Cannot Connect to Server: " + reason, "Quit to Menu", () =>
                                                                                                                   {
                                                                                                                       SaveSceneSettings();
                                                                                                                       _sceneLoader.LoadFrontend(false, true);
                                                                                                                   },
                                 "Reconnect", () => {
                                                        SaveSceneSettings();
                                                        _sceneLoader.LoadFrontend(false, false); //Load frontend without skipping to launch or removing filepath and roomId
                                                    });
        }

        /// <summary>
        /// Returns false when there is no client, so the caller treats the user as a non-presenter.
        /// </summary>
        protected override bool IsPresenter()
        {
            return _client != null && _client.IsPresenter;
        }

        // Client Orders server to change lesson, this will all so bring everyone to the same lesson on server side
        protected override void LoadLessonFromLessonSelector(string lessonName)
        {
            // Looks up the lesson in the manifest for _path and throws when it has no valid key.
            // Only the key is sent here; _fileKey changes later, in OnLessonChanged, when the
            // server answers.
            var fileManifest = _fileManifestCache.Lookup(_path);

            var file = LocalFilePathToFileManifestEntry(fileManifest, lessonName);

            if (file == null || file.Key == Guid.Empty)
            {
                throw new AssertException("File '{0}' is not linked to a valid lesson".Fmt(lessonName));
            }
            _client.ChangeLesson(file.Key);
        }

        protected override void Launch()
        {
            // The launch runs on the async processor, so Launch returns before the VR check and
            // the launcher have finished.
            _asyncProcessor.Process(TryLaunchAsync());
        }

        async Task TryLaunchAsync()
        {
            // Waits for VR detection to finish, so that UseVr holds the detected value when it is
            // passed to the launcher.
            await _vrSelectionHandler.AwaitCurrentDetectionTask();
            SaveSceneSettings();

            // An online user without a microphone is muted on both the game server and voice.
            // Inside this branch the argument is always true.
            if (_client.IsOnline && !_microphoneAvailable)
            {
                _client.MuteUser(_client.UserId, !_microphoneAvailable);
                _voipClient.Mute(!_microphoneAvailable);
            }

            _client.CanProcessCommands = false;
            // Single player needs a key from the -f file. In multiplayer the key comes from the
            // server, so the check is skipped.
            if (!IsMultiPlayer())
            {
                Assert.That(_fileKey != Guid.Empty, "Trying to load a project without a lesson loaded");
            }

            _frontendLauncher.TryLaunch(_fileKey, _vrSelectionHandler.UseVr);
        }

        void OnLessonChanged(ExCommandMessage msg)
        {
            // The message name must be a Guid string, or Guid.Parse throws a FormatException
            // before the waiting task is completed.
            _fileKey = Guid.Parse(msg.Name);
            // Only the first lesson message after a connect releases PreLaunchCheck. Later
            // messages just update _fileKey.
            _awaitForServerLessonTask.TrySetResult(FrontendView.Launch);
            _client.CommandComplete();
        }


        /// <summary>
        /// Checks on every frame whether more than five seconds have passed since the start of the
        /// last check. For example, if a check starts at 10.0 s and takes 2 s, the next one begins
        /// on the first frame after 15.0 s. The loop has no exit condition; it ends only when
        /// CheckForNewInvites throws after the token is cancelled.
        /// </summary>
        async Task ContinuouslyPollingInvites()
        {
            // Setting the time now makes the first check wait five seconds instead of running at
            // once.
            _lastNotificationCheck = DateTime.Now;

            var pollSeconds = 5;
            _invitePollingCancelToken = new CancellationTokenSource();

            while (true)
            {
                if ((DateTime.Now - _lastNotificationCheck).TotalSeconds > pollSeconds)
                {
                    await CheckForNewInvites(_invitePollingCancelToken.Token);
                }
                else
                {
                    await Awaiters.NextFrame;
                }
            }
        }

        /// <summary>
        /// Fetches the invite notifications, marks all of them read in parallel, and then re-checks
        /// invites so that the unread count drops to match.
        /// </summary>
        protected async override Task UpdateUnreadNotifications()
        {
            var inviteNotifications = await _portalHelper.PollInvitedRooms(false);
            await Task.WhenAll(inviteNotifications.Select(invite => _portalHelper.PollNotificationRead(invite.id)).ToArray());

            await CheckForNewInvites(_invitePollingCancelToken.Token);
        }

        async Task CheckForNewInvites(CancellationToken token)
        {
            // Cancellation is checked on entry and after each await, so a cancelled or replaced
            // run stops before it changes any shared state.
            token.ThrowIfCancellationRequested();

            // The time is stamped at the start of the check, so calls from UpdateUserData or
            // UpdateUnreadNotifications also push back the loop's next poll.
            _lastNotificationCheck = DateTime.Now;

            // When logged out, the count is reset to zero and the list is cleared without calling
            // the portal.
            if (!IsLoggedIn())
            {
                UpdateInviteCount(0);
                _invitesScreen.ClearRoomsList();
                return;
            }

            var currentInvites = await _portalHelper.PollInvitedRooms();

            token.ThrowIfCancellationRequested();

            // A null poll result is shown as zero unread invites, and _readInviteIds keeps its
            // previous contents.
            if (currentInvites == null)
            {
                UpdateInviteCount(0);
                return;
            }

            // The visible room list is rebuilt only while the invites screen is showing and the
            // set of invites has changed in either direction. Except uses Notification's equality
            // to compare them.
            if (_currentScreen == FrontendView.InvitesPending && _invitesScreen != null)
            {
                var addedInvites = currentInvites.Except(_readInviteIds).ToList();
                var removedInvites = _readInviteIds.Except(currentInvites).ToList();

                if (addedInvites.Count > 0 || removedInvites.Count > 0)
                {
                    await _invitesScreen.UpdateRoomsList();
                    token.ThrowIfCancellationRequested();
                }
            }

            // The stored snapshot is replaced by this poll's result. The badge counts the unread
            // entries only; for example, three invites with one marked read give a count of 2.
            _readInviteIds = currentInvites.ToList();

            UpdateInviteCount(_readInviteIds.Where(notif => !notif.read).Count());
        }

        void UpdateDisplayedInviteCount(int inviteCount)
        {
            // Returns without doing anything when either screen has not been created yet.
            if (_topLayer == null || _homeScreen == null)
            {
                return;
            }
            _topLayer.UpdateInviteCount(inviteCount);
            _homeScreen.UpdateInviteCount(inviteCount);
        }
        /// <summary>
        /// The next four overrides hand their work straight to the portal helper or the download
        /// helper.
        /// </summary>
        protected async override Task<PortalHelper.Project> GetProjectData(string projectId)
        {
            return await _portalHelper.ParseProjectId(projectId);
        }

        protected async override Task<bool> SyncProjectData(string projectPath, string projectName, int projectId)
        {
            return await _projectDownloadHelper.SyncProjectDialog(projectPath, projectName, projectId);
        }

        protected async override Task<string[]> GetProjectUserList(string projectId)
        {
            return await _portalHelper.ParseProjectUsers(projectId);
        }

        protected async override Task<string> DownloadProjectPath(string projectName, string projectId)
        {
            // Int32.Parse throws when the project id is not a plain integer.
            return await _projectDownloadHelper.DownloadProjectDialog(projectName, Int32.Parse(projectId));
        }

        /// <summary>
        /// Creates a portal room for the selected project and returns its id. It returns null after
        /// setting status text when the id does not parse, the lesson is unknown, or the room
        /// cannot be created.
        /// </summary>
        protected async override Task<string> OpenRoom(List<string> userList, string projectIdString, string lessonFile)
        {
            int projectId = -1;

            // Surrounding whitespace and a sign are accepted, with invariant culture, so " 42 "
            // parses to 42.
            if (!Int32.TryParse(projectIdString, NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out projectId))
            {
                SetStatusText("Failed to parse the project ID as an int", true);
                return null;
            }

            // The caller's list is changed in place so that the creator is always a member of the
            // room.
            if (!userList.Contains(UserId))
            {
                userList.Add(UserId);
            }

            // The lesson is resolved against the selected project's manifest, not against _path.
            var manifest = _fileManifestCache.Lookup(_projectSelector.SelectedProject.LocalPath.Value);
            var file = LocalFilePathToFileManifestEntry(manifest, lessonFile);
            if (file == null)
            {
                SetStatusText("'{0}' is not linked to a valid lesson".Fmt(lessonFile), true);
                return null;
            }
            var room = await _portalHelper.CreateRoom(projectId, userList.ToArray(), file.Key);

            if (room == null)
            {
                SetStatusText("Failed to Connect to the server or create the room", true);
                return null;
            }

            return room.id;
        }

        protected override async Task CloseRoom(string roomId)
        {
            await _portalHelper.DeleteMultiplayerRoom(roomId);
        }

        protected override async Task CloseAllRooms()
        {
            var hostedrooms = await _portalHelper.GetAllHostedRooms();

            // All hosted rooms are closed in parallel, and the task finishes when every close has
            // finished.
            await Task.WhenAll(hostedrooms.Select(
                                                  room =>
                                                  CloseRoom(room.Id)).ToArray());
        }

        protected override async Task DeclineInvite(string roomId)
        {
            await _portalHelper.RemoveSelfFromRoom(roomId, UserId);
        }

        protected override async Task DeclineAllInvites()
        {
            // Takes every room whose users include this user, leaves out the rooms this user
            // created, and removes the user from the rest in parallel.
            var rooms = (await _portalHelper.GetAllRooms()).items.Where(room => room.Users.Contains(UserId));
            var hostedRooms = rooms.Where(room => room.CreatorId.Equals(PortalHelper.UserId));
            await Task.WhenAll(rooms.Except(hostedRooms).Select(
                                                                room =>
                                                                DeclineInvite(room.Id)).ToArray());
        }

        protected override async Task LeaveLessonSelectionRoom(bool closeRoom)
        {
            // Both the game and voice connections are dropped before the optional close. _roomId
            // is still set at that point, so CloseRoom gets the right id.
            _client.Disconnect("Disconnecting");

            _voipClient.Disconnect();
            if (closeRoom)
            {
                await CloseRoom(_roomId);
            }

            // Clearing the path means a later PreLaunchCheck, after the login check, returns
            // ProjectSelection.
            _roomId = "";
            _path = "";
        }

        protected async override Task UpdateUserData()
        {
            // Cancelling the previous token makes an older refresh that is still running stop at
            // its next cancellation check, so two refreshes do not interleave their updates.
            if (_updateUserDataCancelToken != null)
            {
                _updateUserDataCancelToken.Cancel();
            }
            _updateUserDataCancelToken = new CancellationTokenSource();
            var token = _updateUserDataCancelToken.Token;

            // Invites, avatar settings and the online project list are refreshed one after
            // another, followed by the multiplayer feature flag that enables the top-layer
            // buttons.
            await CheckForNewInvites(token);
            await UpdateUserAvatarSettings(token);
            await UpdateOnlineProjectList(token);

            _isMultiplayerEnabled = await _portalHelper.GetFeature("Multiplayer");

            _topLayer.IsMultiplayerButtonsEnabled = _isMultiplayerEnabled;
        }

        async Task UpdateOnlineProjectList(CancellationToken token)
        {
            // Without a user token the online list is set to null instead of being fetched.
            if (!String.IsNullOrEmpty(UserToken))
            {
                SetStatusText("Fetching list of projects...", false);
                var projectList = await _portalHelper.ParseUsersProjects(UserId);

                token.ThrowIfCancellationRequested();

                if (projectList == null)
                {
                    SetStatusText("Failed to fetch a list of projects from the server", true);
                }
                else
                {
                    _projectSelector.UpdateOnlineProjectList(projectList);
                    // On success the status text is cleared.
                    SetStatusText("", false);
                }
            }
            else
            {
                _projectSelector.UpdateOnlineProjectList(null);
            }
        }

        /// <summary>
        /// Linear search that returns the first entry whose ProjectPath matches the given path,
        /// ignoring case, and null when none matches.
        /// </summary>
        FileSystemEntry LocalFilePathToFileManifestEntry(FileManifest fileManifest, string fullFilePath)
        {
            foreach (var entry in fileManifest.Files)
            {
                if (entry.ProjectPath.CaseInsensitiveEquals(fullFilePath))
                {
                    return entry;
                }
            }

            Log.Info("Failed to launch : Given file '{0}' is not an input or output path".Fmt(fullFilePath));
            return null;
        }

        protected override List<string> GetLessonList(string fullProjectPath)
        {
            var manifest = _fileManifestCache.Lookup(fullProjectPath);
            if (manifest != null)
            {
                // Keeps the lesson files that have a project path and returns those paths sorted
                // with the default string comparer. A missing manifest gives an empty list.
                return manifest.GetFilesOfType(MtFileTypes.MTlesson).Where(lesson => !String.IsNullOrEmpty(lesson.ProjectPath))
                                                                    .Select(lesson => lesson.ProjectPath)
                                                                    .OrderBy(lesson => lesson).ToList();
            }
            else
            {
                return new List<string>();
            }
        }

        public override void Dispose()
        {
            // Cancelling the token ends the polling loop at its next check, which throws inside
            // CheckForNewInvites.
            if (_invitePollingCancelToken != null)
            {
                _invitePollingCancelToken.Cancel();
            }

            // Removes the same handlers that InitializeSubviews attached, before the base class
            // disposes its own resources.
            _client.Connected -= OnConnected;
            _client.LessonChanged -= OnLessonChanged;
            _client.DisconnectRecieved -= OnDisconnectRecieved;
            _client.Disconnected -= OnDisconnected;
            _client.ErrorRecieved -= OnErrorRecieved;
            _client.PresenterChanged -= OnPresenterChanged;
            base.Dispose();
        }
    }
}
