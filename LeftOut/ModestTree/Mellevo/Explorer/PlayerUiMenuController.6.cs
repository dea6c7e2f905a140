/*
 * Drives the in-scene player menu: it fills the right-hand content list for the camera, quit,
 * voice and invite menus, steps through slides via the state manager, and tracks presenter, user
 * and room state. The camera, quit, voice and invite populate methods each clear
 * _rightContentSubscriptions and their list's rows before adding rows, so row click handlers and
 * reactive subscriptions live only as long as the current content. Per-user subscriptions are tied
 * to each UserModel, while the invite-permission subscription is tied to
 * _leftContentSelectionSubscriptions. InitializeUsers loads project users and the current room
 * before it hooks client events and sets _userInitialized. Invite state lives in id sets that the
 * invite list filters against.
 */
using ModestTree.Dalrelor;
using Galmelia.ExplorerPlayer.Multiplayer;
using ModestTree.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;
using ModestTree.Util.Async;
using ModestTree.Mellevo;
using Galmelia.ExplorerPlayer.Multiplayer.Popups;
using Galmelia.ExplorerPlayer.Multiplayer.Room;
using Galmelia.ExplorerPlayer.Multiplayer.UserList;
using Galmelia.ExplorerPlayer.Multiplayer.UserList.Toast;
using static ModestTree.Mellevo.PortalHelper;
using static ModestTree.Dalrelor.MgList;

namespace ModestTree.Mellevo.Explorer
{
    using Zenject;

    public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
    {
        readonly ExplorerSceneController _sceneController;

        readonly PlayerSettingsModel _playerSettingsModel;
        readonly PermissionsManager _permissionsManager;
        readonly MenuActionHandler _menuActionHandler;
        readonly ExplorerClient _explorerClient;
        readonly AsyncProcessor _asyncProcessor;
        readonly PlayerCamera _playerCamera;
        readonly PortalHelper _portalHelper;
        readonly StateManager _stateManager;
        readonly PlayerUiView _view;
        readonly IVoipClient _voipClient;
        readonly SignalBus _signalBus;
        readonly PlayerNotificationSignal _playerNotificationSignal;

        /// <summary>
        /// Index of the current slide; -1 means none is selected, so OnNextSlide then picks the
        /// first enabled visible row, since every index exceeds -1.
        /// </summary>
        int _selectedSlide = -1;
        PlayerUiView.MainMenuItem _selectedMenu = null;
        PlayerUiView.MainMenuItemOption _selectedMenuOption = null;
        bool _userInitialized = false;

        IStateActionData _activeSlideContent;
        /// <summary>
        /// Null until the first ChangedPresenter call, which makes that first call always run the
        /// full update.
        /// </summary>
        bool? _isPresenter = null;
        /// <summary>
        /// Set when a user's connection changes while the lobby option is selected.
        /// </summary>
        bool _lobbyUpdateQueued;
        bool _arSupported;

        ProductSceneSettings _talsalioSceneSettings;
        ScreenCaptureSettings _screenCaptureSettings;
        ApiRoom _currentRoom;

        /// <summary>
        /// Subscriptions tied to the current left-menu selection, such as the invite-permission
        /// watcher.
        /// </summary>
        CompositeDisposable _leftContentSelectionSubscriptions;
        /// <summary>
        /// Holds row handlers and highlight subscriptions for whatever the right content or invite
        /// list shows; cleared each time that content is rebuilt.
        /// </summary>
        CompositeDisposable _rightContentSubscriptions;
        readonly Dictionary<string, UserProfile> _projectUsers = new Dictionary<string, UserProfile>();
        /// <summary>
        /// Ids of users already invited are left out of the invite list until they show up as
        /// connected.
        /// </summary>
        HashSet<string> _removedUsers = new HashSet<string>();
        HashSet<string> _kickedUsers = new HashSet<string>();
        HashSet<string> _invitedUsers = new HashSet<string>();

        #region userlist
        void MuteUserEnabledChangedForUser(UserModel user, bool args)
        {
            user.MuteButtonActive.Value = args;
        }

        void OnUserConnectedChanged()
        {
            if (_selectedMenuOption == _view.LobbyMenuItemOption)
                _lobbyUpdateQueued = true;
        }

        void SetupUserModelSubscriptions(UserModel user)
        {
            // Any change to the local, forced or self mute stream refreshes this user's mute
            // state; AddTo(user) ends the subscription with the user model.
            user.LocallyMuted.ParameterlessMerge(user.ForceMuted, user.SelfMuted).Subscribe(args => MuteUpdatedForUser(user)).AddTo(user);

            user.IsConnected.Subscribe(OnUserConnectedChanged).AddTo(user);

            // The permission streams are shared, so each user gets its own subscription that
            // updates that user's buttons when presenter, kick or mute permission changes.
            _permissionsManager.ChangePresenterEnabledStream.Subscribe(args =>
                PresenterEnableChangedForUser(user)).AddTo(user);

            _permissionsManager.KickUserEnabledStream.Subscribe(args => KickUserEnableChangedForUser(user, args)).AddTo(user);

            _permissionsManager.MuteUserEnabledStream.Subscribe(args => MuteUserEnabledChangedForUser(user, args)).AddTo(user);
        }
        #endregion

        #region slides
        void OnNextSlide()
        {
            // Only enabled and visible rows count; at least one must exist, because First and Last
            // throw on an empty sequence.
            var rows = _view.SlideList.Rows.Where(row => row.IsEnabled && row.IsVisible);
            var nextRow = rows.First();

            // Picks the first row whose Index is above the current slide, else wraps to the first
            // row. With rows 0, 2, 5: selected 2 gives 5, selected 5 wraps to 0.
            foreach (var row in rows)
            {
                if (row.Index > _selectedSlide)
                {
                    nextRow = row;
                    break;
                }
            }

            OnMoveSlide((StateData)nextRow.MainTag);
        }

        void OnPrevSlide()
        {
            var rows = _view.SlideList.Rows.Where(row => row.IsEnabled && row.IsVisible);
            var prevRow = rows.Last();

            // Keeps the last row whose Index is below the current slide, else wraps to the last
            // row. With rows 0, 2, 5: selected 2 gives 0, selected 0 breaks at once and wraps to
            // 5.
            foreach (var row in rows)
            {
                if (row.Index >= _selectedSlide)
                    break;
                prevRow = row;
            }

            OnMoveSlide((StateData)prevRow.MainTag);
        }

        void OnMoveSlide(StateData stateData)
        {
            // The selection is not changed here; moving goes through the state manager, which sets
            // the new state.
            _stateManager.SetState(stateData);
        }
        #endregion

        #region slidecontent
        public void ClearRightContent()
        {
            // Right content reset
            _view.RightContentTitleText.text = "";

            _view.RightContentText.gameObject.SetActive(false);
            _view.RightContentList.gameObject.SetActive(false);
            _view.RightContentPlayerList.gameObject.SetActive(false);
            _view.FreeModePanel.gameObject.SetActive(false);
            _view.FreeModeExpandPanel.gameObject.SetActive(false);
            _view.FreeModeAnimationPanel.gameObject.SetActive(false);
            _view.PartsListOptionsPanel.gameObject.SetActive(false);
            _view.ArSurfaceTrackingOptions.gameObject.SetActive(false);
            _view.ArImageTrackingOptions.gameObject.SetActive(false);
            _view.ScreenshotImageOptions.gameObject.SetActive(false);
            _view.InviteList.gameObject.SetActive(false);
        }

        void SlideContentDropdownChanged(int index)
        {
            // Only refreshes the toggle when the dropdown reports a modification.
            if (_view.CollapsedSlideContentDropdown.ModifiedStream.Value)
                ColapsedSlideContentToggleRefresh();
        }

        void ColapsedSlideContentToggleRefresh()
        {
            // Guards against a dropdown value past the end of its options, such as right after the
            // options were cleared.
            if (_view.CollapsedSlideContentDropdown.options.Count > _view.CollapsedSlideContentDropdown.value)
            {
                var currDropdownValue = _view.CollapsedSlideContentDropdown.options[_view.CollapsedSlideContentDropdown.value].Tag;
                // The toggle is on only when the content shown equals the dropdown's selected tag.
                _view.CollapsedSlideContentVisibilityToggle.isOn =
                    _activeSlideContent != null && _activeSlideContent == currDropdownValue;
            }
        }

        // Collapsed UI stuff
        void ShowSlideContentToggleClick()
        {
            // The toggle still shows the old state here: if it was on, the content is hidden;
            // otherwise the selected content is shown and the toggle is set on only if showing
            // succeeded.
            if (_view.CollapsedSlideContentVisibilityToggle.isOn)
            {
                _menuActionHandler.HideDisplay();
            }
            else
            {
                if (ShowSlideContent(_view.CollapsedSlideContentDropdown.options[_view.CollapsedSlideContentDropdown.value].Tag))
                    _view.CollapsedSlideContentVisibilityToggle.isOn = true;
            }
        }

        void CloseSlideContentWindow()
        {
            _menuActionHandler.HideDisplay();
        }


        void FillSlideContentRow(string rowLabel, object dropdownTag, int dropdownIndex)
        {
            var row = _view.RightContentList.AddRow(dropdownTag);

            // Handlers go into _rightContentSubscriptions so they end when the right content is
            // cleared.
            row.MouseClickStream.Use().Subscribe(() => ClickSlideContentRow(row, dropdownTag, dropdownIndex))
                .AddTo(_rightContentSubscriptions);

            // Highlight is recomputed whenever the row's view is attached, so recycled row views
            // show the correct active state.
            row.ViewAttachedStream.Subscribe(() => SlideContentRowViewAttached(row, dropdownTag))
                .AddTo(_rightContentSubscriptions);

            // The dropdown option carries the same tag as the list row, so the collapsed dropdown
            // and the list refer to the same content.
            _view.CollapsedSlideContentDropdown.options.Add(new MgDropdown.OptionData(rowLabel, null, dropdownTag));
        }

        void SlideContentRowViewAttached(RowModel row, object slideContent)
        {
            if (_activeSlideContent == slideContent)
            {
                _view.SetHighlightForRow(row, true);
            }
            else
            {
                _view.SetHighlightForRow(row, false);
            }
        }

        void ClickSlideContentRow(RowModel row, object slideContent, int dropdownIndex)
        {
            // Clicks do nothing unless showing slide content is permitted.
            if (!_permissionsManager.ShowSlideContentEnabledStream.Value)
                return;

            // Clicking the active content hides it; clicking other content shows it and, on
            // success, highlights only the clicked row.
            if (_activeSlideContent == slideContent)
            {
                _menuActionHandler.HideDisplay();
                _view.CollapsedSlideContentVisibilityToggle.isOn = false;
            }
            else if (ShowSlideContent(slideContent))
            {
                foreach (var otherRow in _view.RightContentList.Rows)
                {
                    _view.SetHighlightForRow(otherRow, otherRow == row);
                }
            }
            // The collapsed dropdown follows the clicked row in every permitted case, even when
            // showing failed.
            _view.CollapsedSlideContentDropdown.value = dropdownIndex;
        }
        #endregion

        #region users
        void SetPresenter(string userId)
        {
            // Only the current presenter can hand the presenter role to another user.
            if (_explorerClient.IsPresenter)
            {
                Log.Info("Set Presenter: '{0}'", userId);

                _asyncProcessor.Process(SetPresenterAsync(userId));
            }
        }

        async Task SetPresenterAsync(string userId)
        {
            if (!await _explorerClient.SetPresenter(userId))
            {
                // A false result from the client tells the user the change failed.
                _playerNotificationSignal.Fire("Cannot change the presenter");
            }
        }

        void ChangedPresenter(bool isPresenter)
        {
            // If presenter isn't changed, ignore beyond this point
            var forceUpdate = !_isPresenter.HasValue || _isPresenter.Value != isPresenter;
            _isPresenter = isPresenter;
            // Repeated calls with an unchanged value stop here, so tools and visibility update
            // only on a real change.
            if (!forceUpdate) return;

            UpdateToolsState();

            if (!isPresenter)
            {
                // A user who loses the presenter role is moved off slide details or free play to
                // the parts list.
                if (_selectedMenu == _view.SlideDetailsMenuItem ||
                    _selectedMenu == _view.FreePlayModeMenuItem)
                {
                    SelectMainMenuOption(MenuBar.MenuOption.PartsList, true);
                }
            }

            _view.UpdateUiVisibility(isPresenter, _arSupported, _explorerClient.IsOnline);
        }

        void SwitchLesson(FileSystemEntry lessonFile)
        {
            Log.Info("Switch Lesson: " + lessonFile.FileName);

            // Online, the lesson change goes through the client; offline, a local load signal is
            // fired with the same key.
            if (_explorerClient.IsOnline)
            {
                _explorerClient.ChangeLesson(lessonFile.Key);
            }
            else
            {
                _signalBus.Fire(new LoadLessonSignal(lessonFile.Key));
            }
        }
        #endregion

        #region camera
        void PopulateCameraMenu()
        {
            // Old handlers and rows must go before rebuilding, or stale highlight subscriptions
            // would keep running.
            _rightContentSubscriptions.Clear();
            _view.RightContentList.ClearRows();

            // First-person is offered only when a mouse is present.
            if (Input.mousePresent)
            {
                var fpcRow = _view.RightContentList.AddRow(CameraSettingsData.CameraType.FirstPerson);
                fpcRow.MouseClickStream.Use().Subscribe(() => ChangeCurrentCamera(CameraSettingsData.CameraType.FirstPerson))
                    .AddTo(_rightContentSubscriptions);

                // Each row watches the active camera type so exactly the matching row stays
                // highlighted.
                _sceneController.ActiveCameraType.Subscribe(type => CurrentCameraSwitched(fpcRow, type))
                    .AddTo(_rightContentSubscriptions);
            }

            var orbitRow = _view.RightContentList.AddRow(CameraSettingsData.CameraType.Orbit);
            orbitRow.MouseClickStream.Use().Subscribe(() => ChangeCurrentCamera(CameraSettingsData.CameraType.Orbit))
                .AddTo(_rightContentSubscriptions);

            _sceneController.ActiveCameraType.Subscribe(type => CurrentCameraSwitched(orbitRow, type))
                .AddTo(_rightContentSubscriptions);

            // the on-screen camera is only offered where touch controls are available
            if (Input.touchSupported || UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos)
            {
                var onScreenRow = _view.RightContentList.AddRow(CameraSettingsData.CameraType.OnScreen);
                onScreenRow.MouseClickStream.Use().Subscribe(() => ChangeCurrentCamera(CameraSettingsData.CameraType.OnScreen))
                    .AddTo(_rightContentSubscriptions);

                _sceneController.ActiveCameraType.Subscribe(type => CurrentCameraSwitched(onScreenRow, type))
                    .AddTo(_rightContentSubscriptions);
            }
        }

        /// <summary>
        /// Row tags are the camera types passed to AddRow, so the cast matches the row to the
        /// active type.
        /// </summary>
        void CurrentCameraSwitched(RowModel rowModel, CameraSettingsData.CameraType cameraType)
        {
            _view.SetHighlightForRow(rowModel, (CameraSettingsData.CameraType)rowModel.MainTag == cameraType);
        }

        void ChangeCurrentCamera(CameraSettingsData.CameraType cameraType)
        {
            // While the camera type is locked, clicks are ignored and the setting stays unchanged.
            if (_playerCamera != null && _playerCamera.CameraTypeLocked.Value)
            {
                return;
            }

            _playerSettingsModel.CameraSetting.Value = cameraType;
        }
        #endregion

        #region quitmenu
        void PopulateQuitMenu()
        {
            _rightContentSubscriptions.Clear();
            _view.RightContentList.ClearRows();

            // Closing the room is offered only to the presenter of an online session.
            var presenterQuitEnabled = _explorerClient.IsOnline ? _explorerClient.IsPresenter : false;

            _view.RightContentList.AddRow("Quit to Menu")
                .MouseClickStream.Use().Subscribe(_ => QuitToMenu(false))
                .AddTo(_rightContentSubscriptions);

            if (presenterQuitEnabled)
            {
                _view.RightContentList.AddRow("Quit and Close Room")
                    .MouseClickStream.Use().Subscribe(_ => QuitToMenu(true))
                    .AddTo(_rightContentSubscriptions);
            }

            _view.RightContentList.AddRow("Quit Xplorer")
                .MouseClickStream.Use().Subscribe(_ =>  QuitExplorer())
                .AddTo(_rightContentSubscriptions);
        }

        void QuitToMenu(bool closeRoom)
        {
            Log.Info("Quit To Menu");
            // Disconnects before loading the frontend; closeRoom is passed through so a presenter
            // can also delete the room.
            Disconnect(closeRoom);
            _signalBus.Fire(new LoadFrontendSignal(false, true));
        }

        void QuitExplorer()
        {
            _signalBus.Fire(new QuitSignal(false));
        }
        #endregion

        #region voipmenu
        void PopulateVoipMenu()
        {
            _rightContentSubscriptions.Clear();
            _view.RightContentList.ClearRows();

            // Each row shows the current mode and switches to the other mode when clicked; the
            // subscription below shows only the row that matches the mode.
            var alwaysOnRow = _view.RightContentList.AddRow("Current: Always On");

            alwaysOnRow.MouseClickStream.Use().Subscribe(() =>
                _playerSettingsModel.VoipMethod.Value = PlayerSettingsModel.Method.PushToTalk)
            .AddTo(_rightContentSubscriptions);

            var pushToTalk = _view.RightContentList.AddRow($"Current: Push to talk");
            pushToTalk.MouseClickStream.Use().Subscribe(() =>
                _playerSettingsModel.VoipMethod.Value = PlayerSettingsModel.Method.AlwaysOn)
                .AddTo(_rightContentSubscriptions);


            _playerSettingsModel.VoipMethod.Subscribe(method =>
            {
                // Method values other than these two leave the row visibility unchanged.
                if (method == PlayerSettingsModel.Method.AlwaysOn)
                {
                    alwaysOnRow.IsVisible = true;
                    pushToTalk.IsVisible = false;
                }
                else if (method == PlayerSettingsModel.Method.PushToTalk)
                {
                    alwaysOnRow.IsVisible = false;
                    pushToTalk.IsVisible = true;
                }
            }).AddTo(_rightContentSubscriptions);
        }
        #endregion

        void Disconnect(bool closeRoom = false)
        {
            // Offline sessions have nothing to disconnect.
            if (_explorerClient.IsOnline)
            {
                _voipClient.Disconnect();
                _explorerClient.Disconnect("Disconnecting");

                // The room id comes from the scene settings, and deletion runs through the async
                // processor.
                if (closeRoom && _explorerClient.IsPresenter)
                {
                    var sceneSettings = ProductSceneSettings.GetSceneSettings();
                    _asyncProcessor.Process(_portalHelper.DeleteMultiplayerRoom(sceneSettings.Server.MultiplayerRoomId).AsIEnumerator());
                }
            }
        }

        void ToggleScreenshotButtonState()
        {
            _view.ScreenshotButtonEnabled.Value = !_view.ScreenshotButtonEnabled.Value;
        }

        void ToggleScreenshotIncludeUi()
        {
            _screenCaptureSettings.CaptureUi.Value = !_screenCaptureSettings.CaptureUi.Value;
            // The new value is saved at once so it persists.
            _screenCaptureSettings.SaveToPlayerPrefs();
        }

        async Task InitializeUsers()
        {
            await UpdateProjectUsers();
            await UpdateCurrentRoom();

            _userInitialized = true;

            // Client events are hooked only after users and room are loaded, so handlers see
            // filled data.
            _explorerClient.FullStateRecieved += ClientFullStateRecieved;
            _explorerClient.UserKicked += UserKicked;
            _explorerClient.UserMuted += UserMuted;

            _view.MenuBar.IsMultiplayerEnabled = _explorerClient.IsOnline;
        }

        async Task<bool> UpdateProjectUsers()
        {
            var users = await _portalHelper.ParseProjectUsers(_talsalioSceneSettings.Server.OnlineProjectId);
            // A null user list counts as no change.
            if (users == null) return false;

            return await UpdateUserDictionary(_projectUsers, users.ToList());
        }

        async Task UpdateCurrentRoom()
        {
            _currentRoom = await _portalHelper.PollMultiplayerServer(_talsalioSceneSettings.Server.MultiplayerRoomId);
        }

        /// <summary>
        /// Syncs currentUsers with the id list and reports whether anything changed. Example:
        /// current {a, b}, updated [b, c] removes a, fetches c's profile and returns true.
        /// </summary>
        async Task<bool> UpdateUserDictionary(Dictionary<string, UserProfile> currentUsers, List<string> updatedUsers)
        {
            var usersChanged = false;

            // remove
            var removedUsers = ListPool<string>.Instance.Spawn();
            // Keys are collected first and removed after the loop, since a dictionary cannot be
            // changed while it is enumerated.
            foreach (var user in currentUsers)
            {
                if (!updatedUsers.Contains(user.Key))
                {
                    removedUsers.Add(user.Key);
                    usersChanged = true;
                }
            }

            foreach (var removedUser in removedUsers)
            {
                currentUsers.Remove(removedUser);
            }

            // The pooled list is returned once removals are done.
            ListPool<string>.Instance.Despawn(removedUsers);

            // add
            foreach (var userId in updatedUsers)
            {
                if (!currentUsers.Any(x => x.Key == userId))
                {
                    var userInfo = await _portalHelper.GetUserProfile(userId);
                    // Checked again after the await, since another update may have added the user
                    // while the profile was fetched.
                    if (!currentUsers.Any(x => x.Key == userId))
                    {
                        currentUsers.Add(userInfo.id, userInfo);
                        usersChanged = true;
                    }
                }
            }

            return usersChanged;
        }
        #region InviteList

        void InvitePlayersClicked()
        {
            // Stays subscribed for the current left selection: when invite permission turns on,
            // the list is built and refreshed; when off, it is cleared.
            _permissionsManager.InviteCancelInviteEnabledStream.Subscribe(value =>
            {
                if (value)
                {
                    PopulateInvitePlayers();
                    _asyncProcessor.Process(RefreshInvitePlayers());
                }
                else
                {
                    _rightContentSubscriptions.Clear();
                    _view.InviteList.ClearRows();
                }
              
            }).AddTo(_leftContentSelectionSubscriptions);
          
        }

        async Task RefreshInvitePlayers()
        {
            var refreshNeeded = false;
            if (_explorerClient.IsOnline)
            {
                if (await UpdateProjectUsers()) refreshNeeded = true;
            }

            // Any invited or connected user id is enough to force a rebuild.
            if (_invitedUsers.Union(_explorerClient.UserIds).Count() > 0) refreshNeeded = true;

            if (refreshNeeded) PopulateInvitePlayers();
        }

        void PopulateInvitePlayers()
        {
            _rightContentSubscriptions.Clear();
            _view.InviteList.ClearRows();

            // Invited users who are now connected are dropped from the invited set.
            if (_invitedUsers.Count > 0)
            {
                foreach (var user in _explorerClient.UserDictionary)
                {
                    if (_invitedUsers.Contains(user.Key))
                        _invitedUsers.Remove(user.Key);
                }
            }

            // Rows are ordered by name and skip the local user, kicked users, already invited
            // users and connected users.
            foreach (var projectUser in _projectUsers.OrderBy(entry => entry.Value.name))
            {
                if (projectUser.Key == _talsalioSceneSettings.Server.UserId) continue;
                if (_kickedUsers.Contains(projectUser.Key)) continue;
                if (_invitedUsers.Contains(projectUser.Key)) continue;
                if (_explorerClient.UserDictionary.ContainsKey(projectUser.Key)) continue;

                var displayName = "{0}".Fmt(projectUser.Value.name);
                _view.InviteList.AddRow(displayName)
                    .MouseClickStream.Use().Subscribe(() => InvitePlayer(projectUser.Value))
                .AddTo(_rightContentSubscriptions);
            }
        }

        void InvitePlayer(UserProfile user)
        {
            if (user == null) return;

            // Repeated clicks on the same user are ignored once the id is in the invited set.
            if (!_invitedUsers.Contains(user.id))
            {
                if (_removedUsers.Contains(user.id))
                {
                    _removedUsers.Remove(user.id);
                }

                // The id is added before the request, so rebuilding the list hides this user at
                // once.
                _invitedUsers.Add(user.id);

                PopulateInvitePlayers();

                _asyncProcessor.Process(InvitePlayerAsync(user));
            }
        }

        async Task InvitePlayerAsync(UserProfile user)
        {
            var result = await _portalHelper.AddUserToRoom(_talsalioSceneSettings.Server.MultiplayerRoomId, user.name, user.id);

            // A failed or incomplete result removes the id from the invited set; success refreshes
            // the list.
            if (result == null || !((IEnumerable<string>)result.users).Contains(user.id))
            {
                Log.Error("Failed to invite the user '{0}' to the room", user.id);
                _invitedUsers.Remove(user.id);
            }
            else
            {
                await RefreshInvitePlayers();
            }
        }
        #endregion
        #region lobbylist
        void LobbyClicked()
        {
            PopulateLobbyPlayers();
        }
        #endregion
    }
}
