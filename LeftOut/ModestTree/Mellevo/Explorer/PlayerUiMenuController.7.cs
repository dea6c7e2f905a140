/*
 * Holds the per-user model for player-list rows and the controller handlers for the lobby list,
 * kicks and mutes, lessons, slide content, tool availability, voice push-to-talk and AR controls.
 * Lobby state is shared across three collections: _roomUsers maps ids to models, _removedUsers
 * blocks ids from coming back, and _kickedUsers tracks kicks still pending on the portal.
 * ClientFullStateRecieved adds models, KickPlayer and UserKicked drop them, and
 * PopulateLobbyPlayers rebuilds the list from what remains. Server commands for kicks and mutes
 * are acknowledged with CommandComplete once handled. AR state changes sync the AR toggles and
 * then re-evaluate which tools are visible and enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModestTree;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Dalrelor.MgList;

namespace ModestTree.Mellevo.Explorer
{
    public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
    {
        public partial class UserModel : DisposableCollectorBase
        {
            readonly ExplorerClient _explorerClient;
            readonly ExplorerUser _explorerUser;
            readonly string _userId;
            readonly List<Vector2> _positions;
            readonly Subject _updateSubject;
            /// <summary>
            /// Exposed through CurrentRowSubscriptions so the code that binds this model to a list
            /// row can add and dispose that row's subscriptions.
            /// </summary>
            readonly CompositeDisposable _currentRowSubscriptions = new CompositeDisposable();

            /// <summary>
            /// These reactive values belong to the model and start at their defaults, a null
            /// profile and false flags, until set from outside. UserProfile is filled later by
            /// UpdateUserData.
            /// </summary>
            readonly ReactiveProperty<PortalHelper.UserProfile> _userProfile = new ReactiveProperty<PortalHelper.UserProfile>();
            readonly ReactiveProperty<bool> _presenterToggleIsOn = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _presenterToggleActive = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _presenterToggleInteractable = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _kickButtonActive = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _kickButtonInteractable = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _muteButtonActive = new ReactiveProperty<bool>();
            readonly ReactiveProperty<bool> _highlight = new ReactiveProperty<bool>();

            public UserModel(ExplorerClient explorerClient, ExplorerUser explorerUser, List<Vector2> positions, Subject updateSubject)
            {
                _explorerClient = explorerClient;
                _explorerUser = explorerUser;
                // The id is read once at construction, so UserId stays fixed for the model's
                // lifetime.
                _userId = explorerUser.UserId;
                _positions = positions;
                _updateSubject = updateSubject;
            }

            public CompositeDisposable CurrentRowSubscriptions { get { return _currentRowSubscriptions; } }

            public string UserId { get { return _userId; } }
            public ReactiveProperty<PortalHelper.UserProfile> UserProfile { get { return _userProfile; } }
            public ReactiveProperty<bool> PresenterToggleIsOn { get { return _presenterToggleIsOn; } }
            /// <summary>
            /// IsPresenterStream returns the _presenterToggleActive field; the property name
            /// differs from the field name.
            /// </summary>
            public ReactiveProperty<bool> IsPresenterStream { get { return _presenterToggleActive; } }
            public ReactiveProperty<bool> PresenterToggleInteractable { get { return _presenterToggleInteractable; } }
            public ReactiveProperty<bool> KickButtonActive { get { return _kickButtonActive; } }
            public ReactiveProperty<bool> KickButtonInteractable { get { return _kickButtonInteractable; } }
            public ReactiveProperty<bool> MuteButtonActive { get { return _muteButtonActive; } }
            public ReactiveProperty<bool> Highlight { get { return _highlight; } }

            /// <summary>
            /// These four are not copies: each get returns the ExplorerUser's own stream, so
            /// connection and mute state come straight from the client's user object.
            /// </summary>
            public IReadOnlyReactiveProperty<bool> IsConnected { get { return _explorerUser.IsConnected; } }
            public IReadOnlyReactiveProperty<bool> ForceMuted { get { return _explorerUser.IsForceMuted; } }
            public IReadOnlyReactiveProperty<bool> SelfMuted { get { return _explorerUser.IsSelfMuted; } }
            public IReadOnlyReactiveProperty<bool> LocallyMuted { get { return _explorerUser.IsLocallyMuted; } }
        }

        /// <summary>
        /// Clears the list's subscriptions and rows, then rebuilds it with connected users first
        /// and disconnected users after. Example: 2 connected and 1 disconnected give 2 rows, a
        /// separator row and 1 row; 3 connected and 0 disconnected give 3 rows and no separator.
        /// </summary>
        void PopulateLobbyPlayers()
        {
            _rightContentSubscriptions.Clear();
            _view.RightContentPlayerList.ClearRows();

            // Despite its name, this holds the room users whose ids are not in _removedUsers. It
            // is a lazy query read twice, and each ToList captures IsConnected at this moment.
            var removedUsers = _roomUsers.Where(user => !_removedUsers.Contains(user.Key));
            var connectedUsers = removedUsers.Where(user => user.Value.IsConnected.Value).ToList();
            var disconnectedUsers = removedUsers.Where(user => !user.Value.IsConnected.Value).ToList();

            foreach (var user in connectedUsers)
            {
                _view.RightContentPlayerList.AddRow(user.Value);
            }

            if (connectedUsers.Count > 0 && disconnectedUsers.Count > 0)
            {
                // A row with no data whose ViewFactory is the alternate factory serves as the
                // divider between the two groups.
                _view.RightContentPlayerList.AddRow().ViewFactory = _playerListAltRowFactory;
            }

            foreach (var user in disconnectedUsers)
            {
                _view.RightContentPlayerList.AddRow(user.Value);
            }
        }

        /// <summary>
        /// Acts only for ids the client knows. The id is recorded as kicked and removed and dropped
        /// from _roomUsers before the rebuild, so the player vanishes at once. _removedUsers also
        /// stops ClientFullStateRecieved from re-adding the user. Removal from the portal room then
        /// runs asynchronously.
        /// </summary>
        void KickPlayer(string userId)
        {
            ExplorerUser user;
            if (_explorerClient.UserDictionary.TryGetValue(userId, out user))
            {
                _kickedUsers.Add(userId);
                _removedUsers.Add(userId);
                _roomUsers.Remove(userId);

                _explorerClient.KickUser(userId);

                PopulateLobbyPlayers();

                _asyncProcessor.Process(KickPlayerAsync(user.UserId));
            }
        }

        /// <summary>
        /// A null result, or a result whose user list still contains the id, counts as failure; the
        /// error is logged and the id stays in _kickedUsers. On success only _kickedUsers is
        /// cleared, the id stays in _removedUsers, and project users are refreshed.
        /// </summary>
        async Task KickPlayerAsync(string userId)
        {
            var result = await _portalHelper.RemoveUserFromRoom(_talsalioSceneSettings.Server.MultiplayerRoomId, userId);
            if (result == null || result.users.Contains(userId))
            {
                Log.Error("Failed to kick the user '{0}' from the room", userId);
                return;
            }

            _kickedUsers.Remove(userId);

            await UpdateProjectUsers();
        }

        /// <summary>
        /// The subscription is stored in _leftContentSelectionSubscriptions, so it lasts only as
        /// long as that selection's subscriptions do. Each value on the permission stream either
        /// rebuilds the lesson list or empties it.
        /// </summary>
        void LessonsClicked()
        {
            _permissionsManager.ChangeLessonEnabledStream
                .Subscribe(value =>
                           {
                               if (value)
                               {
                                   PopulateLessons();
                               }
                               else
                               {
                                   _rightContentSubscriptions.Clear();
                                   _view.RightContentList.ClearRows();
                               }
                           })
                .AddTo(_leftContentSelectionSubscriptions);
        }

        /// <summary>
        /// Lists asset entries of lesson type that have a project path. Each row is labelled with
        /// the normalized file name minus its extension, so Intro.ext shows as Intro. Clicks are
        /// consumed, and the subscriptions are disposed on the next rebuild.
        /// </summary>
        void PopulateLessons()
        {
            _rightContentSubscriptions.Clear();
            _view.RightContentList.ClearRows();

            var lessons = _assetManager.GetAllEntries().Where(x => x.FileType == MtFileTypes.Lesson && x.ProjectPath != null);
            foreach (var lesson in lessons)
            {
                _view.RightContentList.AddRow(System.IO.Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson.FileName)))
                    .MouseClickStream.Use()
                    .Subscribe(() => SwitchLesson(lesson))
                    .AddTo(_rightContentSubscriptions);
            }
        }

        /// <summary>
        /// Does not toggle the mute itself; it reports the user's existing IsSelfMuted value to the
        /// client. When the user is unmuted, microphone permission is requested first. A denial
        /// self-mutes the user locally and sends nothing, and a grant sends false.
        /// </summary>
        async Task MuteSelf(ExplorerUser user)
        {
            if (!user.IsSelfMuted.Value)
            {
                var result = await _devicePermissionManager.RequestMicrophone(null);
                if (!result)
                {
                    user.SelfMute(true);
                }
                else
                {
                    _explorerClient.MuteUser(_explorerClient.UserId, user.IsSelfMuted.Value);
                }
            }
            else
            {
                _explorerClient.MuteUser(_explorerClient.UserId, user.IsSelfMuted.Value);
            }
        }

        /// <summary>
        /// Creates a model for each client user not yet tracked and not removed. The ContainsKey
        /// check keeps Dictionary.Add from throwing on ids already present. Existing models are
        /// kept, users missing from the dictionary are not dropped here, and the list is not
        /// rebuilt.
        /// </summary>
        void ClientFullStateRecieved(FullStateMessage state)
        {
            foreach (var pair in _explorerClient.UserDictionary)
            {
                var userId = pair.Key;
                var user = pair.Value;
                if (!_roomUsers.ContainsKey(userId) && !_removedUsers.Contains(userId))
                {
                    Log.Info("UI Adding Player: '{0}', '{1}'", user.Username, userId);

                    var userModel = new UserModel(_explorerClient, user, _playerRowUiPositions, _playerRowMuteSilenceUpdateSubject);
                    _roomUsers.Add(userId, userModel);
                }
            }
        }

        /// <summary>
        /// A null profile is logged and the previous UserProfile value is kept; otherwise setting
        /// Value notifies subscribers such as bound rows.
        /// </summary>
        async Task UpdateUserData(UserModel user)
        {
            var profile = await _portalHelper.GetUserProfile(user.UserId);
            if (profile == null)
            {
                Log.Error($"Failed to fetch user profile for userId '{user.UserId}'");
                return;
            }

            user.UserProfile.Value = profile;
        }

        /// <summary>
        /// message.Name carries the kicked user's id. When it is the local user, the explorer and
        /// voice clients are disconnected and the kicked error is raised. Otherwise the model is
        /// removed and whichever list is showing is rebuilt. Unlike KickPlayer, this does not add
        /// the id to _removedUsers, so a later full state that still lists the user recreates its
        /// model. The command is acknowledged in both cases.
        /// </summary>
        void UserKicked(ExCommandMessage message)
        {
            Log.Info("Kick user received: " + message.Name);
            if (message.Name == _talsalioSceneSettings.Server.UserId)
            {
                Log.Info("Kick user match " + _talsalioSceneSettings.Server.UserId);
                _explorerClient.Disconnect("Disconnecting");
                _voipClient.Disconnect();
                _signalBus.Fire(new LoadCriticalErrorSignal(_kickedMessage, false, false));
            }
            else
            {
                _roomUsers.Remove(message.Name);

                if (_selectedMenuOption == _view.LobbyMenuItemOption)
                {
                    PopulateLobbyPlayers();
                }
                else if (_selectedMenuOption == _view.InviteMenuItemOption)
                {
                    PopulateInvitePlayers();
                }
            }

            _explorerClient.CommandComplete();
        }

        /// <summary>
        /// Applies critical-error bindings with the given text and a fixed set of flags.
        /// </summary>
        void UserKickedBindings(string error, DiContainer container)
        {
            CriticalErrorSceneInstaller.ApplyBindings(container, error, true, false, false);
        }

        /// <summary>
        /// A command counts as authentic when its sender is the current presenter. Traces: the
        /// presenter mutes user B, giving ForceMute(true) on B; the presenter mutes itself, giving
        /// ForceMute(false) and then SelfMute(true); any other sender's value is applied as a self
        /// mute. Unknown ids are only logged, and the command is always acknowledged.
        /// </summary>
        void UserMuted(ExCommandMessage message)
        {
            var userId = message.Name;

            ExplorerUser user;
            if (_explorerClient.UserDictionary.TryGetValue(userId, out user))
            {
                var mute = message.BooleanValue;
                var authenticMessage = message.User == _explorerClient.Presenter;

                Log.Info("Mute Command received for user '{0}'. Mute? '{1}'", userId, mute);

                if (authenticMessage && userId == _explorerClient.Presenter) {
                    user.ForceMute(false);
                }

                if (authenticMessage && userId != _explorerClient.Presenter)
                {
                    user.ForceMute(mute);
                }
                else {
                    user.SelfMute(mute);
                }
            }
            else
            {
                Log.Info("Trying to mute user '{0}' but user doesn't exist in list", userId);
            }

            _explorerClient.CommandComplete();
        }

        /// <summary>
        /// Inserts the entry or overwrites it, so repeated calls for one tool keep only the last
        /// value.
        /// </summary>
        void SetToolPermission(PlayerUiView.Tool tool, bool enabled)
        {
            if (_toolPermissions.ContainsKey(tool))
            {
                _toolPermissions[tool] = enabled;
            }
            else { _toolPermissions.Add(tool, enabled); }
        }

        /// <summary>
        /// Tools with no stored entry default to permitted, so a tool is disabled only after
        /// SetToolPermission(tool, false).
        /// </summary>
        bool GetToolPermission(PlayerUiView.Tool tool)
        {
            Assert.That(tool != null, "Not a valid tool");
            bool result;
            if (_toolPermissions.TryGetValue(tool, out result) == false)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Builds a flag set with exactly one of Presenter or Observer and exactly one of
        /// Multiplayer or SinglePlayer, plus ArTracking when anchored and ArSearching while
        /// searching. An unknown presenter state counts as Observer. Example: presenter, online and
        /// not anchored gives Presenter | Multiplayer.
        /// </summary>
        PlayerUiView.Tool.ToolSceneState GetCurrentSceneState()
        {
            PlayerUiView.Tool.ToolSceneState state = PlayerUiView.Tool.ToolSceneState.None;

            if (_isPresenter.HasValue && _isPresenter.Value)
            {
                state |= PlayerUiView.Tool.ToolSceneState.Presenter;
            }
            else
            {
                state |= PlayerUiView.Tool.ToolSceneState.Observer;
            }

            if (_explorerClient.IsOnline)
            {
                state |= PlayerUiView.Tool.ToolSceneState.Multiplayer;
            }
            else
            {
                state |= PlayerUiView.Tool.ToolSceneState.SinglePlayer;
            }

            if(_sceneController.IsAnchored.Value)
            {
                state |= PlayerUiView.Tool.ToolSceneState.ArTracking;
            }

            if(_sceneController.IsArSearching)
            {
                state |= PlayerUiView.Tool.ToolSceneState.ArSearching;
            }

            return state;
        }

        /// <summary>
        /// Compares each tool's visible and enabled state masks with the current scene state using
        /// HasAllFlags. Enabling also requires GetToolPermission. If the selected tool ends up
        /// hidden or disabled, the selection falls back to _selectionTool once, after the loop.
        /// </summary>
        void UpdateToolsState()
        {
            var sceneState = GetCurrentSceneState();

            var invalidSelectionTool = false;

            foreach (var tool in _view.Tools)
            {
                // Each tool is expected to have a row in ToolList whose MainTag is that same tool
                // instance, matched by reference.
                var row = _view.ToolList.Rows.Where(x => ReferenceEquals(x.MainTag as PlayerUiView.Tool, tool)).FirstOrDefault();

                var visible = tool.VisibleToolStates.HasAllFlags(sceneState);
                row.IsVisible = visible;

                if (visible == true)
                {
                    var enabled = tool.EnabledToolStates.HasAllFlags(sceneState) && GetToolPermission(tool);
                    row.IsEnabled = enabled;
                    // A row may have no instantiated view yet; its IsEnabled flag is still stored
                    // so the state can be applied when the view exists.
                    if (row.View != null)
                    {
                        row.View.GetComponent<MgButton>().interactable = enabled;
                    }

                    if (ReferenceEquals(_selectedTool, tool) && enabled == false)
                    {
                        invalidSelectionTool = true;
                    }
                }
                else
                {
                    if (ReferenceEquals(_selectedTool, tool))
                    {
                        invalidSelectionTool = true;
                    }
                }
            }

            if (invalidSelectionTool)
            {
                SelectTool(_selectionTool);
            }
        }

        /// <summary>
        /// Disposes both the dropdown and the right-content subscriptions before the rows go, so no
        /// handlers remain on discarded rows. The list object is reactivated in case another menu
        /// hid it.
        /// </summary>
        void ClearRightContentRows(string title = "")
        {
            _collapsedSlideContentDropdownListSubscriptions.Clear();
            _rightContentSubscriptions.Clear();

            _view.CollapsedSlideContentLabel.text = title;
            _view.CollapsedSlideContentDropdown.options.Clear();

            _view.RightContentList.ClearRows();
            _view.RightContentList.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns false with no effect when slide content is not permitted. The visibility toggle
        /// is turned on before an IStateActionData's action key is triggered; any other data type
        /// returns false.
        /// </summary>
        bool ShowSlideContent(object slideContentData)
        {
            if (!_permissionsManager.ShowSlideContentEnabledStream.Value)
            {
                return false;
            }

            _view.CollapsedSlideContentVisibilityToggle.isOn = true;

            if (slideContentData is IStateActionData)
            {
                var data = slideContentData as IStateActionData;
                _menuActionHandler.TriggerAction(data.ActionKey);
                return true;
            }

            ModestTree.Assert.CreateException("slide action data was not a supported data type");
            return false;
        }

        /// <summary>
        /// Images, questions and videos follow one sequence: clear the panel with a title, fill it
        /// from the current state's data, set the dropdown index, then refresh the collapsed
        /// toggle.
        /// </summary>
        void PopulateImages()
        {
            ClearRightContentRows("Images");

            if (_currentStateImageData != null)
            {
                PopulateActionData(_currentStateImageData);
            }

            // The dropdown is reset to 0 here only when PopulateActionData found no active item,
            // so the index it chose for the active item is kept.
            if (_currentStateImageData == null || !_currentStateImageData.Any(x => _activeSlideContent == x))
            {
                _view.CollapsedSlideContentDropdown.value = 0;
            }

            ColapsedSlideContentToggleRefresh();
        }

        void PopulateQuestions()
        {
            ClearRightContentRows("Questions");

            if (_currentStateInfoData != null)
            {
                PopulateActionData(_currentStateInfoData);
            }

            // The reset to 0 runs after the fill, so it overrides any index PopulateActionData
            // chose for the active item, while the visibility toggle it turned on stays on.
            _view.CollapsedSlideContentDropdown.value = 0;

            ColapsedSlideContentToggleRefresh();
        }

        void PopulateVideo()
        {
            ClearRightContentRows("Videos");

            if (_currentStateVideoData != null)
            {
                PopulateActionData(_currentStateVideoData);
            }

            _view.CollapsedSlideContentDropdown.value = 0;

            ColapsedSlideContentToggleRefresh();
        }

        /// <summary>
        /// Rows are added with their index, and the dropdown is refreshed after all of them so its
        /// options match. The active item is then found by reference equality, since == on
        /// interface-typed values compares references. Example: active content at position 3 sets
        /// the dropdown to 2 and turns the toggle on; with no match the dropdown is left as is.
        /// </summary>
        void PopulateActionData(List<IStateActionData> actionDataList)
        {
            for (int i = 0; i < actionDataList.Count; ++i)
            {
                FillSlideContentRow(actionDataList[i].DisplayText, actionDataList[i], i);
            }
            _view.CollapsedSlideContentDropdown.Refresh();

            for (int i = 0; i < actionDataList.Count; ++i)
            {
                if (_activeSlideContent == actionDataList[i])
                {
                    _view.CollapsedSlideContentDropdown.value = i;
                    _view.CollapsedSlideContentVisibilityToggle.isOn = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Clears the desired asset and active content and hides all three previews. Row highlights
        /// are removed only while slide details is the selected menu, since the right list may hold
        /// other content otherwise.
        /// </summary>
        void OnHideDisplay()
        {
            _desiredAssetKey = null;
            _activeSlideContent = null;
            _view.VideoPreview.Hide();
            _view.ImagePreview.Hide();
            _view.QuestionPreview.Hide();
            _view.CollapsedSlideContentVisibilityToggle.isOn = false;

            if(_selectedMenu == _view.SlideDetailsMenuItem)
            {
                foreach (var row in _view.RightContentList.Rows)
                {
                    _view.SetHighlightForRow(row, false);
                }
            }
        }

        /// <summary>
        /// Every row in the options list is assumed to carry a ToolOption as its MainTag; its
        /// visibility is the inverse of Hidden.
        /// </summary>
        void RefreshToolOptions()
        {
            foreach (var row in _view.ToolDetailsPanelOptions.Rows)
            {
                var option = row.MainTag as PlayerUiView.ToolOption;
                row.IsVisible = !option.Hidden;
            }
        }

        /// <summary>
        /// A click already used by another handler is ignored. Otherwise it is marked used and the
        /// capture signal fires with the screen capture settings.
        /// </summary>
        void OnScreenshotButtonClicked(MgMouseClickArgs args)
        {
            if(args.IsUsed)
            {
                return;
            }

            args.Use();
            _captureScreenshot.Fire(_screenCaptureSettings);
        }

        /// <summary>
        /// The press is consumed so it does not reach other handlers; the release is not.
        /// </summary>
        void OnPushToTalkButtonDown(MgMouseDownArgs args)
        {
            args.Use();

            VoipPushToTalkButtonState(true);
        }

        void OnPushToTalkButtonUp(MgMouseUpArgs args)
        {
            VoipPushToTalkButtonState(false);
        }

        /// <summary>
        /// Does nothing without a settings model. A press asks for microphone permission
        /// asynchronously and sets ButtonPressed only when it is granted; a release clears it at
        /// once without waiting.
        /// </summary>
        void VoipPushToTalkButtonState(bool isPushed)
        {
            if (_playerSettingsModel == null)
            {
                return;
            }

            if (isPushed)
            {
                _asyncProcessor.Process(_devicePermissionManager.RequestMicrophone(null), default(AsyncBlockModes), null, null,
                    canUseMic =>
                    {
                        if ((bool)canUseMic)
                        {
                            _playerSettingsModel.ButtonPressed.Value = true;
                        }
                    });
            }
            else
            {
                _playerSettingsModel.ButtonPressed.Value = false;
            }
        }

        /// <summary>
        /// Here an unknown presenter state counts as presenter, unlike GetCurrentSceneState, which
        /// treats it as observer.
        /// </summary>
        void OnArSupportedChanged(bool supported)
        {
            _arSupported = supported;
            var presenter = _isPresenter.HasValue ? _isPresenter.Value : true;
            _view.UpdateUiVisibility(presenter, _arSupported, _explorerClient.IsOnline);
        }

        /// <summary>
        /// Switches to Pc when AR is already enabled and to Ar otherwise.
        /// </summary>
        void ArEnabledClicked()
        {
            if (_sceneController.IsArEnabled.Value)
            {
                _sceneController.SetMode(ExplorerSceneController.SceneMode.Pc);
            }
            else
            {
                _sceneController.SetMode(ExplorerSceneController.SceneMode.Ar);
            }            
        }

        /// <summary>
        /// When anchored, the anchor is removed whatever its kind; when not anchored, a surface
        /// anchor is attempted. ImageArAnchorToggle does the same with an image anchor.
        /// </summary>
        void SurfaceArAnchorToggle()
        {
            if (_sceneController.IsAnchored.Value)
            {
                ArRemoveAnchor();
            }
            else
            {
                ArSetSurfaceAnchor();
            }
        }

        void ImageArAnchorToggle()
        {
            if (_sceneController.IsAnchored.Value)
            {
                ArRemoveAnchor();
            }
            else
            {
                ArSetImageAnchor();
            }
        }

        void ArRemoveAnchor()
        {
            _sceneController.RemoveAnchor();
        }

        /// <summary>
        /// Content panels are collapsed before the anchor attempt; ArSetImageAnchor follows the
        /// same order.
        /// </summary>
        void ArSetSurfaceAnchor()
        {
            CollapseContentPanels();
            _sceneController.TryAnchorSurface();
        }

        void ArSetImageAnchor()
        {
            CollapseContentPanels();
            _sceneController.TryAnchorImage();
        }

        /// <summary>
        /// Both dropdowns are set to the index found in the expanded dropdown's options, which
        /// relies on the two lists sharing one order. Without a matching tag, neither dropdown
        /// changes.
        /// </summary>
        void OnSurfaceTrackingModeChange(ArData.SurfaceTrackingType trackingType)
        {
            var options = _view.ArSurfaceTrackingModeDropdown.options;

            for (int i = 0; i < options.Count; ++i)
            {
                if (trackingType == (ArData.SurfaceTrackingType)options[i].Tag)
                {
                    _view.ArSurfaceTrackingModeDropdown.value = i;
                    _view.CollapsedArSurfaceDropdown.value = i;
                    break;
                }
            }
        }

        /// <summary>
        /// The dropdown that reports a modification supplies the tag at dropdownIndex, with the
        /// expanded one checked first. If neither reports one, no tracking type is sent.
        /// </summary>
        void ArChangeSurfaceTrackingMode(int dropdownIndex)
        {
            var found = false;
            ArData.SurfaceTrackingType trackingType = default(ArData.SurfaceTrackingType);

            if (_view.ArSurfaceTrackingModeDropdown.ModifiedStream.Value)
            {
                found = true;
                trackingType = (ArData.SurfaceTrackingType)_view.ArSurfaceTrackingModeDropdown.options[dropdownIndex].Tag;
            }
            else if (_view.CollapsedArSurfaceDropdown.ModifiedStream.Value)
            {
                found = true;
                trackingType = (ArData.SurfaceTrackingType)_view.CollapsedArSurfaceDropdown.options[dropdownIndex].Tag;
            }

            if (found)
            {
                _sceneController.SetSurfaceTrackingType(trackingType);
            }
        }

        /// <summary>
        /// Both focus buttons are hidden while AR is enabled or when running in VR.
        /// </summary>
        void OnArEnabledChanged(bool enabled)
        {
            var showFocusButtonAr = enabled || _isVr;

            _view.FocusButton.gameObject.SetActive(!showFocusButtonAr);
            _view.NonPresenterFocusButton.gameObject.SetActive(!showFocusButtonAr);
        }

        /// <summary>
        /// Same index sync as the surface version, matching by tracker Guid.
        /// </summary>
        void OnImageTrackerChange(Guid imageTrackerGuid)
        {
            var options = _view.ArImageTrackingModeDropdown.options;

            for (int i = 0; i < options.Count; ++i)
            {
                if (imageTrackerGuid == (Guid)options[i].Tag)
                {
                    _view.ArImageTrackingModeDropdown.value = i;
                    _view.CollapsedArImageDropdown.value = i;                    
                    break;
                }
            }             
        }

        /// <summary>
        /// Picks the source dropdown like ArChangeSurfaceTrackingMode, and also skips the call when
        /// the chosen Guid equals the current tracker id.
        /// </summary>
        void ArChangeImageTrackingMode(int dropdownIndex)
        {
            var found = false;
            Guid imageTrackerGuid = Guid.Empty;

            if (_view.ArImageTrackingModeDropdown.ModifiedStream.Value)
            {
                found = true;
                imageTrackerGuid = (Guid)_view.ArImageTrackingModeDropdown.options[dropdownIndex].Tag;
            }
            else if (_view.CollapsedArImageDropdown.ModifiedStream.Value)
            {
                found = true;
                imageTrackerGuid = (Guid)_view.CollapsedArImageDropdown.options[dropdownIndex].Tag;
            }

            if(found && _sceneController.ImageTrackerFileId.Value != imageTrackerGuid)
            {
                _sceneController.SetImageTrackerFileId(imageTrackerGuid);
            }
        }

        /// <summary>
        /// Anchor toggles appear in AR when already anchored, or when not anchored and the matching
        /// tracker is tracking. Example: AR, surface tracked, image not tracked, not anchored shows
        /// only the surface toggles. Every toggle's on state mirrors anchoring and AR mode, and
        /// tools are re-evaluated last because the scene state includes anchoring.
        /// </summary>
        void UpdateViewOnArStateChange()
        {
            var isAr = _sceneController.ActiveSceneMode.Value == ExplorerSceneController.SceneMode.Ar;
            var isAnchored = _sceneController.IsAnchored.Value;

            var arAnchorVisible = isAr && isAnchored;
            var arSurfaceAnchorVisible = isAr && _sceneController.IsSurfaceTrackerTracked.Value && !isAnchored;
            var arImageAnchorVisible = isAr && _sceneController.IsImageTrackerTracked.Value && !isAnchored;

            _view.CollapsedArSurfaceAnchorToggle.gameObject.SetActive(arAnchorVisible || arSurfaceAnchorVisible);
            _view.ArSurfaceTrackingAnchorToggle.gameObject.SetActive(arAnchorVisible || arSurfaceAnchorVisible);
            _view.ArSurfaceTrackingAnchorToggleLabel.gameObject.SetActive(arAnchorVisible || arSurfaceAnchorVisible);

            _view.CollapsedArImageAnchorToggle.gameObject.SetActive(arAnchorVisible || arImageAnchorVisible);
            _view.ArImageTrackingAnchorToggle.gameObject.SetActive(arAnchorVisible || arImageAnchorVisible);
            _view.ArImageTrackingAnchorToggleLabel.gameObject.SetActive(arAnchorVisible || arImageAnchorVisible);           

            _view.CollapsedArImageAnchorToggle.isOn = isAnchored;
            _view.CollapsedArSurfaceAnchorToggle.isOn = isAnchored;
            _view.ArSurfaceTrackingAnchorToggle.isOn = isAnchored;
            _view.ArImageTrackingAnchorToggle.isOn = isAnchored;

            _view.CollapsedArImageEnableToggle.isOn = isAr;
            _view.CollapsedArSurfaceEnableToggle.isOn = isAr;
            _view.ArImageTrackingEnableToggle.isOn = isAr;
            _view.ArSurfaceTrackingEnableToggle.isOn = isAr;

            UpdateToolsState();
        }
    }
}
