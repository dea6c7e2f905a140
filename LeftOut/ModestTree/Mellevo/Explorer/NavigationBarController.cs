/*
 * Drives a navigation bar that can be shown by several registered views at once, and keeps all of
 * them in step: the sidebar layout and selection, the profile header, the invite badge and a
 * status line that fades in. Button presses are not acted on here; they are pushed as events onto
 * private subjects for sidebar changes, logout, going offline and exit. Other members start or
 * refresh the screen for a sidebar button, poll invites each frame, and get an offline license.
 * Every update loops over _activeViews, and RegisterView copies the current state into a newly
 * added view. Initialize wires the status signal, session revocation and invite-count
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class NavigationBarController : DisposableCollectorBase, IInitializable
    {
        public enum SidebarButton
        {
            Projects,
            Invites,
            Settings,
            AvatarSettings,
            /// <summary>
            /// Means no button is selected; GetCurrentScreenTask and RefreshScreen throw for it.
            /// </summary>
            None
        }

        public enum Result
        {
            GoOnline,
            Logout,
            None
        }

        /// <summary>
        /// Picks which of the two sidebar roots is active on each view; the default is FourButtons.
        /// </summary>
        public enum SidebarStyle
        {
            TwoButtons,
            FourButtons,
        }

        /// <summary>
        /// Seconds during which a shown error blocks non-error status messages.
        /// </summary>
        const int ErrorMessageMaxActiveTime = 10;
        /// <summary>
        /// Seconds between invite polls in ContinuouslyPollingInvites.
        /// </summary>
        const int InvitePollTimer = 5;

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
        /// _startTime, _endTime and _targetAlpha hold the current fade, which FadeTo writes and
        /// FadeToInternal reads.
        /// </summary>
        DateTime _startTime;
        DateTime _endTime;
        /// <summary>
        /// Null when no fade is running; FadeToInternal sets it back to null when it finishes.
        /// </summary>
        Task _fadeTask;
        float _targetAlpha;
        string _displayName;
        bool _isMultiplayerButtonsEnabled;
        bool _profileHeaderDisplayed;
        /// <summary>
        /// Time until which non-error status text is dropped; MinValue means no error is blocking.
        /// </summary>
        DateTime _errorMessageActivatedTime = DateTime.MinValue;
        SidebarStyle _sidebarStyle = SidebarStyle.FourButtons;
        SidebarButton _currentSidebarButton = SidebarButton.None;

        /// <summary>
        /// Sidebar, logout, offline and exit requests from the button handlers are sent on these
        /// subjects.
        /// </summary>
        readonly Subject<SidebarButton> _sidebarStream = new Subject<SidebarButton>();
        readonly Subject _logoutStream = new Subject();
        readonly Subject _offlineStream = new Subject();
        readonly Subject _exitStream = new Subject();
        readonly List<NavigationBarView> _activeViews = new List<NavigationBarView>();

        public NavigationBarController(
            AvatarSettingsController avatarSettingsScreenController,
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
            _avatarSettingsController = avatarSettingsScreenController;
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

        /// <summary>
        /// The two Rx subscriptions are added to this controller with AddTo, so base disposal
        /// releases them. The signal-bus handler is not, which is why Dispose removes it by hand.
        /// </summary>
        public void Initialize()
        {
            _signalBus.Subscribe<FrontendStatusMessageSignal>(OnStatusMessageRecieved);

            _explorerSignalrClient.SessionRevoked
                .Subscribe(_ => OnSessionRevoked())
                .AddTo(this);

            _userDataModel.InviteCount
                .Subscribe(OnNotificationCountChanged)
                .AddTo(this);
        }

        /// <summary>
        /// Removes the signal-bus handler first, since it is not part of the AddTo collection, then
        /// lets the base class dispose the Rx subscriptions.
        /// </summary>
        public override void Dispose()
        {
            _signalBus.Unsubscribe<FrontendStatusMessageSignal>(OnStatusMessageRecieved);
            base.Dispose();
        }

        /// <summary>
        /// Adds the view and brings it up to date with the current state. Panel button
        /// subscriptions are tied to this controller, but profile panel subscriptions are tied to
        /// the view. UnregisterView only removes the view from the list, so the panel subscriptions
        /// stay live until the controller is disposed.
        /// </summary>
        public void RegisterView(NavigationBarView view)
        {
            _activeViews.Add(view);
            view.Panel.StatusButtonPanel.Events.ControlPress.Subscribe(_ => OnCloseStatusButtonPressed()).AddTo(this);
            view.Panel.ExitButton.Events.ControlPress.Subscribe(_ => OnExitButtonPressed()).AddTo(this);
            view.Panel.ProjectsButton.Events.ControlPress.Subscribe(_ => OnProjectsButtonPressed()).AddTo(this);
            view.Panel.InvitesButton.Events.ControlPress.Subscribe(_ => OnInvitesButtonPressed()).AddTo(this);
            view.Panel.SettingsButton.Events.ControlPress.Subscribe(_ => OnSettingsButtonPressed()).AddTo(this);
            view.Panel.AvatarSettingsButton.Events.ControlPress.Subscribe(_ => OnAvatarSettingsButtonPressed()).AddTo(this);
            // The two-button sidebar reuses the same projects and settings handlers as the
            // four-button one.
            view.Panel.TwoButtonProjectsButton.Events.ControlPress.Subscribe(_ => OnProjectsButtonPressed()).AddTo(this);
            view.Panel.TwoButtonSettingsButton.Events.ControlPress.Subscribe(_ => OnSettingsButtonPressed()).AddTo(this);
            // Any click on the blocker that covers the screen behind an open profile menu closes
            // the menu.
            view.Panel.SubMenuClickBlocker.Events.PointerClick.Subscribe(_ => HideSubMenus()).AddTo(this);

            view.ProfilePanel.OfflineButton.Events.ControlPress.Subscribe(_ => OnOfflineButtonPressed()).AddTo(view);
            view.ProfilePanel.SignoutButton.Events.ControlPress.Subscribe(_ => OnSignoutButtonPressed()).AddTo(view);
            view.ProfilePanel.ProfileOptionsButton.Events.ControlPress.Subscribe(_ => OnProfileOptionClicked()).AddTo(view);

            view.ProfilePanel.UpdateButton.gameObject.SetActive(false);
            view.ProfilePanel.SettingsButton.gameObject.SetActive(false);
            view.Panel.TwoButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.TwoButtons);
            view.Panel.FourButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.FourButtons);

            view.SetSelectedSidebarButton(_currentSidebarButton, true);
            view.SetMultiplayerState(_isMultiplayerButtonsEnabled);
            // The badge shows only when multiplayer is on and at least one invite is pending, the
            // same rule OnNotificationCountChanged applies later.
            if (_isMultiplayerButtonsEnabled)
            {
                view.Panel.InvitesNumberPanel.gameObject.SetActive(_userDataModel.InviteCount.Value > 0);
            }
            else
            {
                view.Panel.InvitesNumberPanel.gameObject.SetActive(false);
            }
        }

        public void UnregisterView(NavigationBarView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Maps a sidebar button to the task that runs that screen, passing the token through. None
        /// or any unknown value throws instead of returning a task.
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
                case SidebarButton.None:
                default:
                    throw Assert.CreateException($"Invalid screen, unable to navigate to {currentScreen}.");
            }

        }

        /// <summary>
        /// Runs until the token is cancelled, checking the clock once per frame and polling only
        /// after more than InvitePollTimer seconds. With a 5 second timer, a frame at 5.02 s
        /// triggers a poll and resets the reference time. Cancellation is checked only at the top
        /// of each loop, so an in-flight poll is awaited to completion first.
        /// </summary>
        async Task ContinuouslyPollingInvites(CancellationToken token)
        {
            var time = DateTime.Now;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if ((DateTime.Now - time).TotalSeconds > InvitePollTimer)
                {
                    time = DateTime.Now;
                    // Fetch invites if not offline
                    if (!_sceneSettings.Server.OfflineMode && !string.IsNullOrEmpty(_sceneSettings.Server.AccessToken))
                    {
                        _userDataModel.UpdateInvites(await _portalHelper.PollInvitedRooms());
                    }
                    else
                    {
                        // When offline or without an access token, invites are cleared by passing
                        // null instead of polling.
                        _userDataModel.UpdateInvites(null);
                    }
                }

                await Awaiters.NextFrame;
            }
        }

        /// <summary>
        /// Invites and AvatarSettings have nothing to refresh, so they fall through with no action.
        /// None throws.
        /// </summary>
        void RefreshScreen(SidebarButton currentScreen)
        {
            switch (currentScreen)
            {
                case SidebarButton.Projects:
                    _projectsController.RefreshViews();
                    break;
                case SidebarButton.Settings:
                    _settingsController.RefreshViews();
                    break;
                case SidebarButton.Invites:
                case SidebarButton.AvatarSettings:
                    break;
                case SidebarButton.None:
                default:
                    throw Assert.CreateException($"Invalid screen, unable to refresh to {currentScreen}.");
            }
        }

        /// <summary>
        /// Builds the shown name from the username, falling back to ApiHelper.UserId when it is
        /// empty, and adds " (Offline)" in offline mode. For example, an empty username in offline
        /// mode gives the user id followed by " (Offline)".
        /// </summary>
        void RefreshProfile()
        {
            var displayName = string.IsNullOrEmpty(_sceneSettings.Server.Username) ? ApiHelper.UserId : _sceneSettings.Server.Username;
            if (_sceneSettings.Server.OfflineMode)
            {
                displayName += " (Offline)";
            }

            // The avatar is rebuilt only when the name changed, so repeated refreshes do not start
            // repeated user lookups. Offline builds it at once with no email; online fetches the
            // user first.
            if (_displayName != displayName)
            {
                _displayName = displayName;

                if (_sceneSettings.Server.OfflineMode)
                {
                    InitializeAvatar(_displayName, string.Empty);
                }
                else
                {
                    _asyncProcessor.Process(InitializeAvatarAsync(_displayName));
                }
            }

            // Multiplayer needs online mode, the feature flag, and a non-WebGL platform. The
            // result also gates the invite badge and the Invites and AvatarSettings buttons.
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
                    view.ShowProjectScreenProfileDropdownControls(!UnityPlatformHelper.IsWebGL);
                }
            }
        }

        /// <summary>
        /// Closes the profile options list on every view and hides the click blocker, clearing the
        /// toggle state so the next options click opens it again.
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

        /// <summary>
        /// Stored so that views registered later get the same layout in RegisterView.
        /// </summary>
        public void SetSidebarStyle(SidebarStyle style)
        {
            _sidebarStyle = style;
            foreach (var view in _activeViews)
            {
                view.Panel.TwoButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.TwoButtons);
                view.Panel.FourButtonSidebarRoot.gameObject.SetActive(_sidebarStyle == SidebarStyle.FourButtons);
            }
        }

        /// <summary>
        /// Invite count changes update the badge on every view; with multiplayer off the badge
        /// stays hidden whatever the count.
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
        /// Returns true when offline use may go ahead. If a license is required and a license file
        /// exists, it is handed back first; returned ends up true only when that hand-back fails,
        /// which aborts. Otherwise an offline license is requested, and success shows the hours
        /// left, rounded to one decimal. For example, 36 h 20 min left shows 36.3. Either failure
        /// shows an error and returns false. If no license is required, it returns true at once.
        /// </summary>
        async Task<bool> GoOffline()
        {
            {
                if (_licenseHelper.IsLicenseRequired)
                {
                    bool returned = _licenseHelper.DoesLicenseFileExist();
                    if (returned)
                        returned = !await _licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License);
                    if (returned)
                    {
                        SetStatusText("Failed to return the existing license file", true);
                        return false;
                    }
                    else
                    {
                        var licenseGrantResult =
                            await _licenseHelper.TryGrant(ApiHelper.ApiUrl, ApiHelper.UserId, ApiHelper.AccessToken, string.Empty, true);
                        if (licenseGrantResult.Successful)
                        {
                            var dt = _licenseHelper.GetLicenseExpirationDate(_licenseHelper.License) -
                                     DateTime.UtcNow;
                            var hoursLeft = Math.Round(dt.TotalHours, 1);
                            SetStatusText($"License will be available offline for {hoursLeft} hour(s)",
                                false);
                            Log.Info("Offline license granted");
                        }
                        else
                        {
                            SetStatusText(licenseGrantResult.Message, true);
                            Log.Error("Offline license requested but not granted. " + licenseGrantResult.Message);
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// The username must be non-empty, because its first character, upper-cased, becomes the
        /// avatar initial. Without an email only the large name line is shown; with one, the name
        /// and email lines replace it.
        /// </summary>
        void InitializeAvatar(string username, string email)
        {
            string profileText = char.ToUpper(username[0]).ToString();
            foreach (var view in _activeViews)
            {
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
                view.ProfilePanel.DefaultProfileText.Text = profileText;
                view.ProfilePanel.UserProfileImageText.Text = profileText;
            }
        }

        /// <summary>
        /// Falls back to the no-email layout when the user lookup returns null.
        /// </summary>
        async Task InitializeAvatarAsync(string username)
        {
            var user = await _portalHelper.GetCurrentUser(ApiHelper.AccessToken);
            if (user == null)
            {
                InitializeAvatar(username, string.Empty);
                return;
            }

            InitializeAvatar(username, user.Email);
        }

        #region Button Click Event Handling

        /// <summary>
        /// A revoked session is handled the same way as pressing sign out, through the logout
        /// stream, but leaves the options list as it is.
        /// </summary>
        void OnSessionRevoked()
        {
            _logoutStream.OnNext(Unit.Default);
        }

        void OnCloseStatusButtonPressed()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.StatusText.Text = string.Empty;
                view.Panel.StatusButtonPanel.gameObject.SetActive(false);
            }

            // Clearing the error window lets the next non-error message show at once.
            _errorMessageActivatedTime = DateTime.MinValue;
        }

        /// <summary>
        /// Pressing the button that is already selected sends nothing.
        /// </summary>
        void OnProjectsButtonPressed()
        {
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
            // The offline notice is sent as a non-error, so it is dropped while an error is still
            // inside its display window.
            if (_sceneSettings.Server.OfflineMode)
            {
                SetStatusText("You are currently offline");
                return;
            }
            if (!_isMultiplayerButtonsEnabled)
            {
                SetStatusText("Multiplayer features not active on this server", true);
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

        /// <summary>
        /// Follows the same checks and order as the Invites handler: already selected, then
        /// offline, then multiplayer disabled.
        /// </summary>
        void OnAvatarSettingsButtonPressed()
        {
            if (_currentSidebarButton == SidebarButton.AvatarSettings)
            {
                return;
            }
            if (_sceneSettings.Server.OfflineMode)
            {
                SetStatusText("You are currently offline");
                return;
            }

            if (!_isMultiplayerButtonsEnabled)
            {
                SetStatusText("Multiplayer features not active on this server", true);
                return;
            }

            _sidebarStream.OnNext(SidebarButton.AvatarSettings);
        }

        void OnExitButtonPressed()
        {
            _exitStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Switches every view's profile controls to the offline set before sending the offline
        /// request.
        /// </summary>
        void OnOfflineButtonPressed()
        {
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
                view.ShowOfflineModeScreenDropdownControls();
            }
            _offlineStream.OnNext(Unit.Default);
        }

        void OnSignoutButtonPressed()
        {
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
            }
            _logoutStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Toggles one shared open state for all views. While open, the options list is moved under
        /// the click blocker; when closed, it goes back to its own parent. The true argument keeps
        /// its world position during the move.
        /// </summary>
        void OnProfileOptionClicked()
        {
            _profileHeaderDisplayed = !_profileHeaderDisplayed;
            foreach (var view in _activeViews)
            {
                view.ProfilePanel.ProfileOptionsList.gameObject.SetActive(_profileHeaderDisplayed);
                view.Panel.SubMenuClickBlocker.gameObject.SetActive(_profileHeaderDisplayed);
                var targetTransform = _profileHeaderDisplayed ? view.Panel.SubMenuClickBlocker.transform : view.ProfilePanel.ProfileOptionsListParent;
                view.ProfilePanel.ProfileOptionsList.transform.SetParent(targetTransform, true);
            }
        }

        /// <summary>
        /// Null signals are ignored. A ResetLastError signal first ends any active error window, so
        /// its own message, error or not, is always shown.
        /// </summary>
        void OnStatusMessageRecieved(FrontendStatusMessageSignal message)
        {
            if (message == null)
            {
                return;
            }
            if (message == FrontendStatusMessageSignal.ResetLastError)
            {
                _errorMessageActivatedTime = new DateTime();
            }

            SetStatusText(message.Message, message.IsError);
        }

        /// <summary>
        /// An error shows at once and blocks non-error messages for ErrorMessageMaxActiveTime
        /// seconds. For an error at t = 0, an info message at t = 4 is dropped, and one at t = 11
        /// is shown. An empty non-error message hides the status panel once no error is blocking.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            if (!isError)
            {
                if (DateTime.Now < _errorMessageActivatedTime)
                {
                    return;
                }
            }
            else
            {
                _errorMessageActivatedTime = DateTime.Now.AddSeconds(ErrorMessageMaxActiveTime);
            }

            foreach (var view in _activeViews)
            {
                view.Panel.StatusText.Text = message;
                view.Panel.StatusButtonPanel.gameObject.SetActive(!string.IsNullOrEmpty(message));
                if (!string.IsNullOrEmpty(message))
                {
                    view.Panel.StatusText.Color =
                        isError ? view.Panel.ErrorTextColor : view.Panel.DefaultTextColor;
                    // A fade from 0 to full alpha starts only for non-empty text. It sits inside
                    // the loop, so with no registered views no fade starts, and with several views
                    // it only restarts the same timing.
                    FadeTo(0);
                }
            }
        }

        /// <summary>
        /// Starts a 0.2 s fade, or restarts the timing of one already running, because only one
        /// fade task exists at a time. The loop reads the new start, end and target values on its
        /// next step.
        /// </summary>
        void FadeTo(float targetAlpha)
        {
            _startTime = DateTime.Now;
            _endTime = _startTime.AddSeconds(0.2f);
            _targetAlpha = targetAlpha;

            if (_fadeTask == null)
            {
                _fadeTask = _asyncProcessor.ProcessAsync(FadeToInternal);
            }
        }

        /// <summary>
        /// Returns false while the fade is running and true once it ends, after setting the final
        /// alpha to 1 - target. With a target of 0, a step at 0.1 s gives a fraction of 0.5, so
        /// alpha is 0.5. Reaching the end time snaps alpha to 1.
        /// </summary>
        bool FadeToInternal()
        {
            if (DateTime.Now >= _endTime)
            {
                _fadeTask = null;
                SetStatusAlpha(1f - _targetAlpha);
                return true;
            }

            var fraction =
                (float)
                ((DateTime.Now - _startTime).TotalSeconds / (_endTime - _startTime).TotalSeconds);

            // Linear blend from target to (1 - target) as fraction goes from 0 to 1. The fraction
            // is not clamped here.
            var alpha = (1f - _targetAlpha) * fraction + _targetAlpha * (1f - fraction);
            SetStatusAlpha(alpha);

            return false;
        }

        /// <summary>
        /// Changes only the alpha of the status button graphic and the status text color, keeping
        /// their RGB values.
        /// </summary>
        void SetStatusAlpha(float alpha)
        {
            foreach (var view in _activeViews)
            {
                var buttonGraphic = view.Panel.StatusButtonPanel.targetGraphic;
                buttonGraphic.color = ColorUtil.ChangeAlpha(buttonGraphic.color, alpha);

                view.Panel.StatusText.Color = ColorUtil.ChangeAlpha(view.Panel.StatusText.Color, alpha);
            }
        }
        #endregion
    }
}
