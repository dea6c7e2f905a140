/*
 * Runs the signed-in sidebar and profile menu for any number of registered views, which all show
 * the same state. RegisterView connects each view's buttons to handlers that push onto four
 * subjects: sidebar, logout, offline and exit. StartNavigationBar loops, racing the running
 * screen's task against one-shot waits on those subjects, and reacts to whichever finishes first.
 * Fields hold the current screen, sidebar style, multiplayer flag and dropdown state, so views
 * registered later match the rest. Initialize feeds session revocation into the logout stream and
 * unread invite counts into the badges.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class NavigationBarController : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Seconds ContinuouslyPollingInvites waits between invite polls, passed to
        /// Awaiters.Seconds.
        /// </summary>
        const int InvitePollTimer = 5;

        readonly UserNotificationController _userNotificationController;
        readonly AvatarSettingsController _avatarSettingsController;
        readonly ExplorerSignalrClient _explorerSignalrClient;
        readonly ProductSceneSettings _sceneSettings;

        readonly ProjectsController _projectsController;
        readonly SettingsController _settingsController;
        readonly InvitesController _inviteController;
        readonly PopupController _popupController;
        readonly AsyncProcessor _asyncProcessor;
        readonly ProjectsHelper _projectsHelper;
        readonly LicenseHelper _licenseHelper;
        readonly UserDataModel _userDataModel;
        readonly PortalHelper _portalHelper;
        readonly SignalBus _signalBus;

        /// <summary>
        /// A Subject keeps no value, so a press only counts if a Take(1) wait from
        /// StartNavigationBar's loop is listening when it fires.
        /// </summary>
        readonly Subject<SidebarButton> _sidebarStream = new Subject<SidebarButton>();
        readonly Subject _logoutStream = new Subject();
        readonly Subject _offlineStream = new Subject();
        readonly Subject _exitStream = new Subject();

        /// <summary>
        /// Every UI update in this class loops over this list, so each registered view shows the
        /// same state.
        /// </summary>
        readonly List<NavigationBarView> _activeViews = new List<NavigationBarView>();

        string _displayName;
        /// <summary>
        /// Style, current button and multiplayer flag are kept here so RegisterView can bring a
        /// late view in line with the others.
        /// </summary>
        SidebarStyle _sidebarStyle = SidebarStyle.FourButtons;
        SidebarButton _currentSidebarButton = SidebarButton.None;
        bool _isMultiplayerButtonsEnabled = false;
        /// <summary>
        /// True while the profile options dropdown is open; OnProfileOptionClicked flips it and
        /// HideSubMenus clears it.
        /// </summary>
        bool _profileHeaderDisplayed = false;

        public NavigationBarController(
            UserNotificationController userNotificationController,
            AvatarSettingsController avatarSettingsController,
            ExplorerSignalrClient explorerSignalrClient,
            ProductSceneSettings sceneSettings,
            ProjectsController projectsController,
            SettingsController settingsController,
            InvitesController inviteController,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectsHelper,
            LicenseHelper licenseHelper,
            UserDataModel userDataModel,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _userNotificationController = userNotificationController;
            _avatarSettingsController = avatarSettingsController;
            _explorerSignalrClient = explorerSignalrClient;
            _sceneSettings = sceneSettings;

            _projectsController = projectsController;
            _settingsController = settingsController;
            _inviteController = inviteController;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectsHelper = projectsHelper;
            _licenseHelper = licenseHelper;
            _userDataModel = userDataModel;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // AddTo(this) keeps both subscriptions until this collector is disposed.
            _explorerSignalrClient.SessionRevoked.Subscribe(OnSessionRevoked).AddTo(this);
            _userDataModel.UnreadInviteCount.Subscribe(OnNotificationCountChanged).AddTo(this);
        }

        public void RegisterView(NavigationBarView view)
        {
            _activeViews.Add(view);

            // Panel button subscriptions are tied to this controller and outlive UnregisterView;
            // the profile panel ones below use AddTo(view) and end with the view.
            view.Panel.ExitButton.Events.ControlPress.Subscribe(evt => OnExitButtonPressed()).AddTo(this);

            view.Panel.ProjectsButton.Events.ControlPress.Subscribe(evt => OnProjectsButtonPressed()).AddTo(this);
            view.Panel.InvitesButton.Events.ControlPress.Subscribe(evt => OnInvitesButtonPressed()).AddTo(this);
            view.Panel.SettingsButton.Events.ControlPress.Subscribe(evt => OnSettingsButtonPressed()).AddTo(this);
            view.Panel.AvatarSettingsButton.Events.ControlPress.Subscribe(evt => OnAvatarSettingsButtonPressed())
                .AddTo(this);

            // The two-button sidebar calls the same handlers as the four-button one, so both
            // styles navigate alike.
            view.Panel.TwoButtonProjectsButton.Events.ControlPress.Subscribe(evt => OnProjectsButtonPressed())
                .AddTo(this);
            view.Panel.TwoButtonSettingsButton.Events.ControlPress.Subscribe(evt => OnSettingsButtonPressed())
                .AddTo(this);

            // A click on the blocker, outside the open dropdown, closes it.
            view.Panel.SubMenuClickBlocker.Events.PointerClick.Subscribe(evt => HideSubMenus()).AddTo(this);

            view.ProfilePanel.OfflineButton.Events.ControlPress.Subscribe(evt => OnOfflineButtonPressed()).AddTo(view);
            view.ProfilePanel.SignoutButton.Events.ControlPress.Subscribe(evt => OnSignoutButtonPressed()).AddTo(view);
            view.ProfilePanel.ProfileOptionsButton.Events.ControlPress.Subscribe(evt => OnProfileOptionClicked())
                .AddTo(view);

            view.ProfilePanel.UpdateButton.gameObject.SetActive(false);
            view.ProfilePanel.SettingsButton.gameObject.SetActive(false);

            // Exactly one sidebar root is active; for example, after SetSidebarStyle(TwoButtons)
            // only the two-button root shows.
            view.Panel.TwoButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.TwoButtons);
            view.Panel.FourButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.FourButtons);

            view.SetSelectedSidebarButton(_currentSidebarButton, true);
            view.SetMultiplayerState(_isMultiplayerButtonsEnabled);

            // The badge shows only when multiplayer is on and invites are unread; with 3 unread
            // invites while offline it stays hidden.
            if (_isMultiplayerButtonsEnabled)
            {
                view.Panel.InvitesNumberPanel.gameObject.SetActive(_userDataModel.UnreadInviteCount.Value > 0);
            }
            else
            {
                view.Panel.InvitesNumberPanel.gameObject.SetActive(false);
            }
        }

        public void UnregisterView(NavigationBarView view)
        {
            // Removal only stops later updates to this view; subscriptions added with AddTo(this)
            // stay until the controller is disposed.
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Runs the signed-in screens from Projects on: a sidebar press swaps the screen, Exit asks
        /// before quitting, the offline button goes offline (or back online from offline mode).
        /// A screen that ends without a launch starts again; one that ends by launching ends with
        /// None, and Settings ending (the server changed) ends with Logout, back to the log-in.
        /// Ends with Logout on sign-out or a revoked session, or GoOnline.
        /// </summary>
        public async Task<Result> StartNavigationBar(CancellationToken token)
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }
            RefreshProfile();

            // Every run starts on Projects.
            var screen = SidebarButton.Projects;
            // The screen source is replaced on each screen change, so cancelling it stops only the
            // current screen; the poll source lasts the whole run, and both follow the caller's
            // token.
            var screenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            var pollSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Both pollers are fire-and-forget; the finally block stops them by cancelling
            // pollSource.
            _ = _userNotificationController.StartPollingNotifications(null, pollSource.Token);
            _ = ContinuouslyPollingInvites(pollSource.Token);
            var screenTask = StartScreen(screen, screenSource.Token);

            try
            {
                while (true)
                {
                    // Take(1) finishes after one event, so each pass makes fresh waits; each wait
                    // also ends cancelled if the outer token is cancelled.
                    var sidebarTask = _sidebarStream.Take(1).ToTask(token);
                    var logoutTask = _logoutStream.Take(1).ToTask(token);
                    var offlineTask = _offlineStream.Take(1).ToTask(token);
                    var exitTask = _exitStream.Take(1).ToTask(token);

                    var finished = await Task.WhenAny(screenTask, sidebarTask, logoutTask, offlineTask, exitTask);
                    // When the outer token ends, a cancelled wait can win the race; this throws
                    // instead of handling it as an event, and the finally block cleans up.
                    token.ThrowIfCancellationRequested();

                    if (finished == screenTask)
                    {
                        // False means the screen ended without launching, so the same screen
                        // restarts under the same source; true ends the run, and a finished
                        // Settings screen returns Logout.
                        if (!await screenTask)
                        {
                            screenTask = StartScreen(screen, screenSource.Token);
                            continue;
                        }
                        return screen == SidebarButton.Settings ? Result.Logout : Result.None;
                    }

                    if (finished == logoutTask)
                    {
                        return Result.Logout;
                    }

                    // The same button works both ways: while offline it returns GoOnline to the
                    // caller, and while online it tries GoOffline.
                    if (finished == offlineTask)
                    {
                        HideSubMenus();
                        if (_sceneSettings.Server.OfflineMode)
                        {
                            return Result.GoOnline;
                        }

                        // On success the flag is set, RefreshProfile adds the offline suffix and
                        // turns off multiplayer, and the current screen redraws. On failure
                        // RefreshProfile puts back the online dropdown controls that
                        // OnOfflineButtonPressed had already swapped out.
                        if (await GoOffline())
                        {
                            _sceneSettings.Server.OfflineMode = true;
                            RefreshProfile();
                            RefreshScreen(screen);
                        }
                        else
                        {
                            RefreshProfile();
                        }
                        continue;
                    }

                    if (finished == exitTask)
                    {
                        // Only the signal is fired here and the loop keeps running; what happens
                        // on quit is left to the signal's subscribers.
                        if (await _popupController.ShowExitPopup(token))
                        {
                            _signalBus.Fire(new ApplicationWantsToQuitSignal());
                        }
                        continue;
                    }

                    // Only sidebarTask is left at this point: the old screen is cancelled through
                    // its own source, its button is deselected, and the new screen starts under a
                    // new linked source.
                    screenSource.Cancel();
                    screenSource.Dispose();
                    HideSubMenus();
                    foreach (var view in _activeViews)
                    {
                        view.SetSelectedSidebarButton(screen, false);
                    }

                    // Result does not block here because sidebarTask is the task that finished.
                    screen = sidebarTask.Result;
                    screenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    screenTask = StartScreen(screen, screenSource.Token);
                }
            }
            finally
            {
                // The finally block runs on every return and on a thrown cancellation. It stops
                // the screen and both pollers, closes menus, clears the current button and hides
                // every view.
                screenSource.Cancel();
                screenSource.Dispose();
                pollSource.Cancel();
                pollSource.Dispose();
                HideSubMenus();
                // With None as the current button, a later Projects press is not ignored as a
                // repeat.
                _currentSidebarButton = SidebarButton.None;
                foreach (var view in _activeViews)
                {
                    view.Hide();
                }
            }
        }

        /// <summary>
        /// Polls the user's room invites every InvitePollTimer seconds for the invites badge;
        /// offline or without an access token the count is cleared instead.
        /// </summary>
        async Task ContinuouslyPollingInvites(CancellationToken token)
        {
            // The token is checked once per pass and is not passed to the poll or the wait, so the
            // loop can end up to one interval after cancellation.
            while (!token.IsCancellationRequested)
            {
                // Polling needs online mode and a non-empty access token; otherwise passing null
                // clears the invites.
                if (!_sceneSettings.Server.OfflineMode && !string.IsNullOrEmpty(ApiHelper.AccessToken))
                {
                    _userDataModel.UpdateInvites(await _portalHelper.PollInvitedRooms());
                }
                else
                {
                    _userDataModel.UpdateInvites(null);
                }

                await Awaiters.Seconds(InvitePollTimer);
            }
        }

        Task<bool> StartScreen(SidebarButton screen, CancellationToken token)
        {
            // The current button is recorded first, so the handlers' same-screen check and
            // RegisterView see the new screen.
            _currentSidebarButton = screen;

            foreach (var view in _activeViews)
            {
                view.SetSelectedSidebarButton(screen, true);
            }

            return GetCurrentScreenTask(screen, token);
        }

        /// <summary>
        /// Each screen's task is true when the screen ends by launching and false when it should
        /// restart. None, or any other value, throws.
        /// </summary>
        Task<bool> GetCurrentScreenTask(SidebarButton currentScreen, CancellationToken token)
        {
            switch (currentScreen)
            {
                case SidebarButton.Projects:
                    return _projectsController.StartProjects(token);
                case SidebarButton.Invites:
                    return _inviteController.StartInvite(token);
                case SidebarButton.Settings:
                    return _settingsController.StartSettings(token);
                case SidebarButton.AvatarSettings:
                    return _avatarSettingsController.StartAvatarSettings(false, token);
                default:
                    throw Assert.CreateException("Invalid screen, unable to navigate to {0}.", currentScreen);
            }
        }

        /// <summary>
        /// Called after going offline; only Projects and Settings have views to refresh, Invites
        /// and AvatarSettings do nothing, and any other value throws.
        /// </summary>
        void RefreshScreen(SidebarButton currentScreen)
        {
            switch (currentScreen)
            {
                case SidebarButton.Projects:
                    _projectsController.RefreshViews();
                    break;
                case SidebarButton.Invites:
                    break;
                case SidebarButton.Settings:
                    _settingsController.RefreshViews();
                    break;
                case SidebarButton.AvatarSettings:
                    break;
                default:
                    throw Assert.CreateException("Invalid screen, unable to refresh to {0}.", currentScreen);
            }
        }

        void RefreshProfile()
        {
            // Falls back to ApiHelper.UserId when no username is set.
            var uniqueId = string.IsNullOrEmpty(_sceneSettings.Server.Username)
                ? ApiHelper.UserId
                : _sceneSettings.Server.Username;

            if (_sceneSettings.Server.OfflineMode)
            {
                // For example, a username of "user1" while offline becomes "user1 (Offline)".
                uniqueId = uniqueId + " (Offline)";
            }

            // The avatar is rebuilt only when the shown string changes, for example when going
            // offline adds the suffix.
            if (_displayName != uniqueId)
            {
                _displayName = uniqueId;

                if (_sceneSettings.Server.OfflineMode)
                {
                    // Offline there is no portal lookup, so the avatar gets only the name, with an
                    // empty email.
                    InitializeAvatar(_displayName, string.Empty);
                }
                else
                {
                    // Online, the email is fetched in the background and the avatar text updates
                    // when the fetch completes.
                    _asyncProcessor.Process(InitializeAvatarAsync(_displayName));
                }
            }

            // Multiplayer needs online mode, the Multiplayer feature and a platform other than
            // WebGL.
            _isMultiplayerButtonsEnabled = !_sceneSettings.Server.OfflineMode &&
                                           _sceneSettings.Features.Multiplayer &&
                                           !UnityPlatformHelper.IsWebGL;

            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);

                view.SetMultiplayerState(_isMultiplayerButtonsEnabled);

                if (_sceneSettings.Server.OfflineMode)
                {
                    view.ShowOfflineModeScreenDropdownControls();
                }
                else
                {
                    // On WebGL, false is passed to the online dropdown controls.
                    view.ShowProjectScreenProfileDropdownControls(!UnityPlatformHelper.IsWebGL);
                }
            }
        }

        /// <summary>
        /// Closes the profile dropdown and its click blocker on every view; called on offline
        /// presses, screen changes and when the run ends.
        /// </summary>
        void HideSubMenus()
        {
            _profileHeaderDisplayed = false;
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
                view.Panel.SubMenuClickBlocker.gameObject.SetActive(false);
            }
        }

        public void SetSidebarStyle(SidebarStyle style)
        {
            // Stored so that views registered later get the same style.
            _sidebarStyle = style;

            foreach (var view in _activeViews)
            {
                view.Panel.TwoButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.TwoButtons);
                view.Panel.FourButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.FourButtons);
            }
        }

        /// <summary>
        /// Runs on each change to UnreadInviteCount; the badge follows the multiplayer flag as it
        /// stands at that moment.
        /// </summary>
        void OnNotificationCountChanged(int count)
        {
            foreach (var view in _activeViews)
            {
                if (_isMultiplayerButtonsEnabled)
                {
                    view.Panel.InvitesNumberPanel.gameObject.SetActive(count > 0);
                }
                else
                {
                    view.Panel.InvitesNumberPanel.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Returns true at once when no license is needed. Otherwise any existing license file is
        /// returned first, then an offline grant is requested, and every failure shows an error
        /// toast and returns false.
        /// </summary>
        async Task<bool> GoOffline()
        {
            if (_licenseHelper.IsLicenseRequired)
            {
                // && means ReturnLicense runs only when a license file exists, and only a failed
                // return stops the grant.
                if (_licenseHelper.DoesLicenseFileExist() &&
                    !(await _licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License)))
                {
                    _signalBus.Fire(new FrontendToastMessageSignal("Offline License Not Granted",
                        "Failed to return the existing license file",
                        ToastHandler.Types.Error));

                    return false;
                }

                var licenseGrantResult = await _licenseHelper.TryGrant(ApiHelper.ApiUrl, ApiHelper.UserId,
                    ApiHelper.AccessToken, string.Empty, true);

                if (licenseGrantResult.Successful)
                {
                    // Hours left until expiry, in UTC and rounded to one decimal; an expiry 36
                    // hours 20 minutes away gives 36.3.
                    var remainingHours =
                        Math.Round((_licenseHelper.GetLicenseExpirationDate(_licenseHelper.License) -
                                    DateTime.UtcNow).TotalHours, 1);

                    _signalBus.Fire(new FrontendToastMessageSignal("Offline License Granted",
                        string.Format("License will be available offline for {0} hour(s)", remainingHours),
                        ToastHandler.Types.Success));

                    Log.Info("Offline license granted");
                    return true;
                }

                _signalBus.Fire(new FrontendToastMessageSignal("Offline License Not Granted",
                    licenseGrantResult.Message, ToastHandler.Types.Error));

                Log.Error("Offline license requested but not granted. " + licenseGrantResult.Message);

                return false;
            }

            return true;
        }

        async Task InitializeAvatarAsync(string username)
        {
            var user = await _portalHelper.GetCurrentUser(ApiHelper.AccessToken);
            // When no user comes back, only the name is shown, in the large single-line style.
            if (user == null)
            {
                InitializeAvatar(username, string.Empty);
                return;
            }

            InitializeAvatar(username, user.Email);
        }


        /// <summary>
        /// Goes through the logout stream, so a waiting StartNavigationBar ends with Logout.
        /// </summary>
        void OnSessionRevoked()
        {
            _logoutStream.OnNext();
        }

        void OnProjectsButtonPressed()
        {
            // Pressing the button of the screen already shown does nothing, so the screen is not
            // restarted; the other sidebar handlers do the same.
            if (_currentSidebarButton == SidebarButton.Projects)
            {
                return;
            }

            _sidebarStream.OnNext(SidebarButton.Projects);
        }

        void OnInvitesButtonPressed()
        {
            if (_currentSidebarButton == SidebarButton.Invites)
            {
                return;
            }

            _sidebarStream.OnNext(SidebarButton.Invites);
        }

        void OnSettingsButtonPressed()
        {
            if (_currentSidebarButton == SidebarButton.Settings)
            {
                return;
            }

            _sidebarStream.OnNext(SidebarButton.Settings);
        }

        void OnAvatarSettingsButtonPressed()
        {
            if (_currentSidebarButton == SidebarButton.AvatarSettings)
            {
                return;
            }

            _sidebarStream.OnNext(SidebarButton.AvatarSettings);
        }

        void OnExitButtonPressed()
        {
            _exitStream.OnNext();
        }

        void OnOfflineButtonPressed()
        {
            // The offline dropdown controls show at once; the loop later calls RefreshProfile,
            // which sets the final controls.
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
                view.ShowOfflineModeScreenDropdownControls();
            }

            _offlineStream.OnNext();
        }

        void OnSignoutButtonPressed()
        {
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
            }

            _logoutStream.OnNext();
        }

        void OnProfileOptionClicked()
        {
            // The open list is moved under the click blocker and returned to its own parent when
            // closed; SetParent with true keeps its world position.
            _profileHeaderDisplayed = !_profileHeaderDisplayed;

            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(_profileHeaderDisplayed);
                view.Panel.SubMenuClickBlocker.gameObject.SetActive(_profileHeaderDisplayed);

                var parentTransform = _profileHeaderDisplayed
                        ? view.Panel.SubMenuClickBlocker.transform
                        : view.ProfilePanel.ProfileOptionsListParent.transform;

                view.ProfilePanel.ProfileOptionsList.transform.SetParent(parentTransform, true);
            }
        }

        void InitializeAvatar(string username, string email)
        {
            // The initial is the upper-cased first character, so the name must not be empty;
            // "user1 (Offline)" gives "U".
            var initials = char.ToUpper(username[0]).ToString();

            foreach (var view in _activeViews)
            {
                // Without an email one large name line shows; with an email the name and email
                // each get their own line.
                if (string.IsNullOrEmpty(email))
                {
                    view.ProfilePanel.UserNameBigText.SetTextWithEllipsis(username);
                    view.ProfilePanel.UserNameBigText.gameObject.SetActive(true);
                    view.ProfilePanel.UserNameText.gameObject.SetActive(false);
                    view.ProfilePanel.UserIdText.gameObject.SetActive(false);
                }
                else
                {
                    view.ProfilePanel.UserNameText.SetTextWithEllipsis(username);
                    view.ProfilePanel.UserIdText.SetTextWithEllipsis(email);
                    view.ProfilePanel.UserNameBigText.gameObject.SetActive(false);
                    view.ProfilePanel.UserNameText.gameObject.SetActive(true);
                    view.ProfilePanel.UserIdText.gameObject.SetActive(true);
                }

                view.ProfilePanel.DefaultProfileText.Text = initials;
                view.ProfilePanel.UserProfileImageText.Text = initials;
            }
        }

        /// <summary>
        /// GoOnline comes only from the offline press while offline; Logout from sign-out, session
        /// revocation or a finished Settings screen; None from any other screen that finishes.
        /// </summary>
        public enum Result
        {
            GoOnline,
            Logout,
            None
        }

        public enum SidebarButton
        {
            Projects,
            Invites,
            Settings,
            AvatarSettings,
            /// <summary>
            /// Marks that no screen is running; set in StartNavigationBar's finally block.
            /// </summary>
            None
        }

        public enum SidebarStyle
        {
            TwoButtons,
            FourButtons
        }
    }
}
