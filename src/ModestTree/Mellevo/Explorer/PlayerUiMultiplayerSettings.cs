/*
 * Drives a multiplayer lobby panel that lists room users with mute, mute-all, kick and
 * change-presenter controls. Users come from the ExplorerUserManager dictionary and are mirrored
 * into _roomUsers as UserModel objects once the client is connected and the room has been polled.
 * Changes to users, invitations, connection state and visibility only set _lobbyUpdateQueued, and
 * LateTick rebuilds the list while the panel is shown. Each row whose view attaches is bound to
 * its UserModel through PlayerRowPopulator, which wires clicks back to the outer class's mute,
 * kick and presenter commands. UserModel then keeps the row's buttons in step with the presenter,
 * permission and mute state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Registered as a late tickable so that many change events in one frame collapse into a single
    /// list rebuild.
    /// </summary>
    public class PlayerUiMultiplayerSettings : DisposableCollectorBase, ILateTickable
    {
        private readonly DevicePermissionManager _devicePermissionManager;
        private readonly IUiFactory _playerListAltRowFactoryInterface;
        private readonly ExplorerUserManager _explorerUserManager;
        private readonly PermissionsManager _permissionsManager;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly TickableManager _tickableManager;
        private readonly ExplorerClient _explorerClient;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        private readonly IVoipClient _voipClient;
        private readonly IUiFactory _uiFactory;
        private readonly SignalBus _signalBus;
        private readonly Transform _parent;
        /// <summary>
        /// Mirror of the user dictionary keyed by user id; its add and remove streams attach and
        /// detach each model's per-user subscriptions.
        /// </summary>
        private readonly RxDictionary<string, UserModel> _roomUsers = new();
        private readonly ReactiveProperty<bool> _show = new();
        /// <summary>
        /// Horizontal offsets for row buttons, measured once from the first real row and shared by
        /// reference with every UserModel, so models created before that row still see the values
        /// once they are filled.
        /// </summary>
        private readonly List<float> _playerRowUiPositions = new();
        
        /// <summary>
        /// Dirty flag: set by every change handler and cleared only at the end of
        /// PopulateLobbyPlayers.
        /// </summary>
        private bool _lobbyUpdateQueued;
        private View _view;
        /// <summary>
        /// Its identity marks separator rows; PlayerRowPopulator compares a row's ViewFactory
        /// against this instance to tell the separator apart from user rows.
        /// </summary>
        private IMgListRowViewFactory _playerListAltRowFactory;
        /// <summary>
        /// Null until UpdateCurrentRoom completes; the creator checks use ?. so a missing room
        /// matches no user.
        /// </summary>
        private PortalHelper.ApiRoom _currentRoom;

        public bool Show
        {
            get => _show.Value;
            set 
            {
                // Showing the panel queues a rebuild, so LateTick refreshes the list when it
                // becomes visible; hiding leaves any queued rebuild waiting until the next show.
                if (value)
                    _lobbyUpdateQueued = true;
                
                _show.Value = value;
            }
        }

        public PlayerUiMultiplayerSettings(
            DevicePermissionManager devicePermissionManager,
            [Inject(Id = "PlayerRowSeparator")] IUiFactory playerListAltRowFactoryInterface,
            ExplorerUserManager explorerUserManager,
            PermissionsManager permissionsManager,
            ProductSceneSettings sceneSettings,
            TickableManager tickableManager,
            ExplorerClient explorerClient,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            IVoipClient voipClient,
            [Inject(Id = "PlayerPanelFactory")] IUiFactory uiFactory,
            SignalBus signalBus,
            Transform parent)
        {
            _devicePermissionManager = devicePermissionManager;
            _playerListAltRowFactoryInterface = playerListAltRowFactoryInterface;
            _explorerUserManager = explorerUserManager;
            _permissionsManager = permissionsManager;
            _sceneSettings = sceneSettings;
            _tickableManager = tickableManager;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _voipClient = voipClient;
            _uiFactory = uiFactory;
            _signalBus = signalBus;
            _parent = parent;
        }
        
        /// <summary>
        /// The view must exist before the subscriptions below, because their handlers write to
        /// _view and to its player list.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _tickableManager.AddLate(this);

            _view = _uiFactory.Create(_parent).CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // Wraps the separator factory so separator rows can be recognised by reference later.
            _playerListAltRowFactory = new MgListRowViewFactory(_view.PlayerList, _playerListAltRowFactoryInterface);

            // Every row view that gets attached to the list, user or separator, is filled in by
            // PlayerRowPopulator.
            _view.PlayerList.ViewAttachedStream.Subscribe(PlayerRowPopulator)
                .AddTo(this);

            // Runs while _roomUsers is still empty, so this only clears the list; users appear
            // after InitializeUsers and a later LateTick.
            PopulateLobbyPlayers();

            // Dictionary adds, removes and resets are mirrored into _roomUsers so that list rows
            // track the user manager.
            _explorerUserManager.UserDictionary.ObserveAdd()
                .Subscribe(OnUserDictionaryAdd)
                .AddTo(this);

            _explorerUserManager.UserDictionary.ObserveRemove()
                .Subscribe(OnUserDictionaryRemove)
                .AddTo(this);

            _explorerUserManager.UserDictionary.ObserveReset()
                .Subscribe(_ => OnUserDictionaryReset())
                .AddTo(this);

            _roomUsers.AddedKeyStream
                .Subscribe(OnRoomUserAdded)
                .AddTo(this);

            _roomUsers.RemovedKeyStream
                .Subscribe(OnRoomUserRemoved)
                .AddTo(this);

            // Applies the current visibility right away and again on each change of Show.
            _show
                .Subscribe(OnVisibilityChanged)
                .AddTo(this);

            // If the client is not yet connected, every later connection value re-runs
            // InitializeUsers; false values return at once, and each true value repolls the room
            // and re-adds all users.
            if (_explorerClient.IsConnected.Value)
                _asyncProcessor.Process(InitializeUsers(true));
            else
                _explorerClient.IsConnected.Subscribe(connected => _asyncProcessor.Process(InitializeUsers(connected))).AddTo(this);
        }

        public override void Dispose()
        {
            // Removing the late tick first keeps LateTick from reaching _view after it is set to
            // null below.
            _tickableManager.RemoveLate(this);
        
            _uiFactory.DespawnView(_view);
            _view = null;
            
            base.Dispose();
        }

        /// <summary>
        /// Rebuilds at most once per frame, and only while the panel is shown.
        /// </summary>
        public void LateTick()
        {
            if(_lobbyUpdateQueued && _show.Value)
                PopulateLobbyPlayers();
        }

        /// <summary>
        /// Rebuilds the list in two groups: connected invited users first, then, after one
        /// separator row, invited users who are disconnected and not anonymous. Users who are not
        /// invited never get a row. Example: A connected, B disconnected and C disconnected but
        /// anonymous, all invited, gives rows A, separator, B.
        /// </summary>
        private void PopulateLobbyPlayers()
        {
            _view.PlayerList.ClearRows();

            foreach (var userModel in _roomUsers.Values)
            {
                if (userModel.IsConnected.Value && userModel.IsInvited.Value)
                    _view.PlayerList.AddRow(userModel);
            }

            // The separator is only added before the first disconnected user, so with no such
            // users no separator appears.
            var separatorAdded = false;

            foreach (var userModel in _roomUsers.Values)
            {
                if (userModel.IsConnected.Value || !userModel.IsInvited.Value)
                    continue;
            
                // Anonymous users are left out of the disconnected group only; a connected
                // anonymous user is already listed above.
                if (userModel.IsAnon)
                    continue;
            
                if (!separatorAdded)
                {
                    var separatorRow = _view.PlayerList.AddRow();
                    separatorRow.ViewFactory = _playerListAltRowFactory;

                    separatorAdded = true;
                }
                        
                _view.PlayerList.AddRow(userModel);
            }
        
            // Cleared last, so any change that happened while rows were being added is still
            // picked up by the next LateTick.
            _lobbyUpdateQueued = false;
        }

        /// <summary>
        /// Fills one attached row view. Separator rows only get their label; user rows are bound to
        /// their UserModel, and their clicks are routed to the command methods of this class.
        /// </summary>
        private void PlayerRowPopulator(IMgListRowModel model)
        {
            var view = model.View.Registry.CreateView<PlayerUiSettingsRowView>();
        
            if (model.ViewFactory == _playerListAltRowFactory)
            {
                view.SeparatorText.Text = "Disconnected Players";
                return;
            }

            // Offsets are measured once from the layout of the first user row. Example: root width
            // 400, Kick at x 340 with width 50, ChangePresenter at x 200, Mute at x 260 gives
            // offsets 10, then 260 − 200 + 10 = 70, then 340 − 200 + 10 = 150.
            if (_playerRowUiPositions.Count == 0)
            {
                var firstButtonOffset = view.ChangePresenterToggle.RectTransform.localPosition.x;
            
                var rightButtonWidth = view.KickButton.RectTransform.rect.width;
                // Right margin: the space between the Kick button's right edge and the row's right
                // edge.
                var lastButtonOffset = view.Root.RectTransform.rect.width - (view.KickButton.RectTransform.localPosition.x + rightButtonWidth);
            
                _playerRowUiPositions.Add(lastButtonOffset);
            
                var middleButtonOffset = view.MuteToggle.RectTransform.localPosition.x - firstButtonOffset + lastButtonOffset;
                _playerRowUiPositions.Add(middleButtonOffset);

                var presenterOffset = view.KickButton.RectTransform.localPosition.x - firstButtonOffset + lastButtonOffset;
                _playerRowUiPositions.Add(presenterOffset);
            }

            // User rows carry their UserModel as the main tag; HookupView must run before the
            // click subscriptions so that they join that model's current-row group.
            var userModel = model.Tags.MainTag as UserModel;
            userModel.HookupView(model);
        
            view.MuteToggle.Events.ControlPress
                .Subscribe(() => MuteToggleClick(userModel.UserId, view.MuteToggle))
                .AddTo(userModel.CurrentRowSubscriptions);
        
            view.MuteAllToggle.Events.ControlPress
                .Subscribe(() => MuteAllToggleClick())
                .AddTo(userModel.CurrentRowSubscriptions);
        
            // The room creator's row gets no kick handler, so clicking Kick there does nothing.
            if(userModel.UserId != _currentRoom?.CreatorId)
                view.KickButton.Events.ControlPress.Subscribe(() => KickPlayer(userModel.UserId)).AddTo(userModel.CurrentRowSubscriptions);
        
            view.ChangePresenterToggle.Events.ControlPress.Subscribe(() => SetPresenter(userModel.UserId)).AddTo(userModel.CurrentRowSubscriptions);
        }
    
        /// <summary>
        /// Per-user reactions are tied to the UserModel's lifetime through AddTo(user), so
        /// disposing the model drops them. The three permission streams are shared, and each model
        /// subscribes to them separately.
        /// </summary>
        private void OnRoomUserAdded(KeyValuePair<string, UserModel> addedPair)
        {
            var user = addedPair.Value;
            // Connection and invitation changes only queue a rebuild; mute changes are sent
            // straight to the voice client.
            user.IsConnected.Subscribe(_ => OnUserConnectedChanged()).AddTo(user);
            user.IsMutedStream.Subscribe(x => MuteUpdatedForUser(user)).AddTo(user);
            user.IsInvited.Subscribe(_ => OnUserInvitedChanged()).AddTo(user);

            _permissionsManager.ChangePresenterEnabledStream
                .Subscribe(args => PresenterEnableChangedForUser(user))
                .AddTo(user);
        
            _permissionsManager.KickUserEnabledStream
                .Subscribe(args => KickUserEnableChangedForUser(user, args))
                .AddTo(user);

            _permissionsManager.MuteUserEnabledStream
                .Subscribe(args => MuteUserEnabledChangedForUser(user, args))
                .AddTo(user);
        
            // Queues a rebuild so the new user gets a row on the next visible late tick.
            _lobbyUpdateQueued = true;
        }

        private void OnRoomUserRemoved(KeyValuePair<string, UserModel> removedPair)
        {
            removedPair.Value.Dispose();
        }

        /// <summary>
        /// Only toggles the root object's active state; the list itself is rebuilt separately
        /// through the queued flag.
        /// </summary>
        private void OnVisibilityChanged(bool show)
        {
            _view.Root.gameObject.SetActive(show);
        }

        /// <summary>
        /// With no explicit state the toggle flips: checked_on becomes unchecked_off, and any other
        /// state becomes checked_on.
        /// </summary>
        private void ToggleState(IMgToggle toggle, MgToggleStates? state = null)
        {
            toggle.State = state ?? (toggle.State == MgToggleStates.checked_on ? MgToggleStates.unchecked_off : MgToggleStates.checked_on);
        }

        /// <summary>
        /// Only the current presenter can hand the role over; for anyone else the click is ignored.
        /// </summary>
        private void SetPresenter(string userId)
        {
            if (_explorerClient.IsPresenter)
            {
                Log.Info("Set Presenter: '{0}'", userId);
                _asyncProcessor.Process(SetPresenterAsync(userId));
            }
        }

        /// <summary>
        /// On a failed command a user-facing error notification is fired on the signal bus; a
        /// success gives no feedback here.
        /// </summary>
        private async Task SetPresenterAsync(string userId)
        {
            var success = await _explorerClient.IssueSetPresenterCommand(userId);

            if (!success)
            {
                var failed = new PlayerNotificationSignal(ToastHandler.Types.Error, "Cannot change the presenter", null);
                _signalBus.Fire(failed);
            }
        }

        /// <summary>
        /// Unknown ids are ignored. A known user gets a client kick command and is also removed
        /// from the room through the portal.
        /// </summary>
        private void KickPlayer(string userId)
        {
            if (_explorerUserManager.UserDictionary.TryGetValue(userId, out var user))
            {
                _explorerClient.IssueKickUserCommand(userId);
                _asyncProcessor.Process(KickPlayerAsync(user.UserId));
            }
        }

        /// <summary>
        /// The kick counts as failed when the portal returns nothing or the returned user list
        /// still holds the id; a failure is only logged.
        /// </summary>
        private async Task KickPlayerAsync(string userId)
        {
            var response = await _portalHelper.RemoveUserFromRoom(_sceneSettings.Server.MultiplayerRoomId, userId);
            if (response == null || response.users.Contains(userId))
            {
                Log.Error("Failed to kick the user '{0}' from the room", userId);
            }
        }

        /// <summary>
        /// Sends the local user's new mute state, which MuteUserInternal has already applied.
        /// Unmuting first asks for microphone permission, and if it is refused the user is muted
        /// again instead. Muting is sent straight away.
        /// </summary>
        private async Task SetMuteForUser(ExplorerUser user)
        {
            if (!user.IsMuted.Value)
            {
                var permissionGranted = await _devicePermissionManager.RequestMicrophone(null);

                // The command always targets the local user id with the value just applied.
                if(permissionGranted)
                    _explorerClient.IssueMuteUserCommand(_explorerClient.UserId, user.IsMuted.Value);
                else
                    user.SetMute(true);
            }
            else
            {
                _explorerClient.IssueMuteUserCommand(_explorerClient.UserId, user.IsMuted.Value);
            }
        }

        private void OnUserInvitedChanged()
        {
            _lobbyUpdateQueued = true;
        }

        /// <summary>
        /// Drops every mirrored model and queues a rebuild, so the list empties on the next visible
        /// late tick.
        /// </summary>
        private void OnUserDictionaryReset()
        {
            _roomUsers.Clear();
            _lobbyUpdateQueued = true;
        }

        /// <summary>
        /// Builds a model that captures the room known at this moment; an existing model for the
        /// same id is disposed before being replaced.
        /// </summary>
        private void AddUser(ExplorerUser user)
        {
            var userModel = new UserModel(_explorerUserManager, _explorerClient, user, _currentRoom, _playerRowUiPositions);

            if (_roomUsers.TryGetValue(user.UserId, out var existing))
                existing.Dispose();

            // A user losing their invitation queues a rebuild; this subscription lives as long as
            // the ExplorerUser, not the model.
            user.IsInvited.Where(isInvited => !isInvited).Subscribe(_ => OnUserKicked()).AddTo(user);

            _roomUsers[user.UserId] = userModel;
        }

        private void OnUserKicked()
        {
            _lobbyUpdateQueued = true;
        }

        /// <summary>
        /// The room is polled before users are added so their models capture the room's creator;
        /// connection values of false do nothing.
        /// </summary>
        private async Task InitializeUsers(bool connected)
        {
            if(!connected)
                return;
        
            await UpdateCurrentRoom();
            
            foreach (var user in _explorerUserManager.UserDictionary)
            {
                AddUser(user.Value);
            }
        }

        /// <summary>
        /// Replaces the room reference; models that already exist keep the room they were created
        /// with.
        /// </summary>
        private async Task UpdateCurrentRoom()
        {
            _currentRoom = await _portalHelper.PollMultiplayerServer(_sceneSettings.Server.MultiplayerRoomId);
        }

        private void OnUserDictionaryAdd(DictionaryAddEvent<string, ExplorerUser> addEvent)
        {
            AddUser(addEvent.Value);
        }

        /// <summary>
        /// Models are only removed and disposed for users that were mirrored; other ids are
        /// ignored.
        /// </summary>
        private void OnUserDictionaryRemove(DictionaryRemoveEvent<string, ExplorerUser> removeEvent)
        {
            var removeUser = removeEvent.Value;

            if (_roomUsers.TryGetValue(removeUser.UserId, out var userModel))
            {
                _roomUsers.Remove(removeUser.UserId);
                userModel.Dispose();
            }
        }

        /// <summary>
        /// Sends every user in the dictionary through MuteUserInternal with mute true, the local
        /// user included. Other users are only muted when the local client is the presenter.
        /// </summary>
        private void MuteAllToggleClick()
        {
            foreach (var roomUser in _explorerUserManager.UserDictionary)
            {
                MuteUserInternal(roomUser.Value.UserId, true);
            }
        }

        /// <summary>
        /// On the local user's own row the toggle flips and mute toggles. On another user's row
        /// only a presenter can act, and that forces mute on; nobody can unmute someone else from
        /// here.
        /// </summary>
        private void MuteToggleClick(string userId, IMgToggle toggle)
        {
            if (userId == _explorerClient.UserId)
            {
                ToggleState(toggle);
                MuteUserInternal(userId);
            }
            else if (_explorerClient.IsPresenter)
            {
                ToggleState(toggle, MgToggleStates.checked_on);
                MuteUserInternal(userId, true);
            }
        }
       
        /// <summary>
        /// The local user's mute is set to the value given, or toggled when none is given, then
        /// synced through SetMuteForUser. A presenter may only mute other users, and only users not
        /// already muted get a command. Non-presenters cannot change anyone else.
        /// </summary>
        private void MuteUserInternal(string userId, bool? mute = null)
        {
            if (!_explorerUserManager.UserDictionary.TryGetValue(userId, out var user))
                return;
        
            if (userId == _explorerClient.UserId)
            {
                user.SetMute(mute ?? !user.IsMuted.Value);
                _asyncProcessor.Process(SetMuteForUser(user));
            }
            else if (_explorerClient.IsPresenter)
            {
                // Callers only pass true for other users, and this assertion holds that rule.
                Assert.That(mute == true, "A presenter cannot set a user mute to false");
            
                if (!user.IsMuted.Value)
                {
                    user.SetMute(true);
                    _explorerClient.IssueMuteUserCommand(userId, true);
                }
            }
        }

        /// <summary>
        /// Applies a mute change to voice: the local user's flag mutes our own voice, and any other
        /// user's flag mutes that user only.
        /// </summary>
        private void MuteUpdatedForUser(UserModel user)
        {
            var isMuted = user.IsMutedStream.Value;
        
            if (user.UserId == _explorerClient.UserId)
            {
                _voipClient.Mute(isMuted);
            }
            else
            {
                _voipClient.MuteUser(user.UserId, isMuted);
            }
        }

        /// <summary>
        /// The stream value is ignored; all three flags are worked out from the client's presenter
        /// state. Example: if we are presenter and the row is someone else, the flags are true,
        /// true and false. If we are not presenter and the row is the presenter, they are true,
        /// false and true.
        /// </summary>
        private void PresenterEnableChangedForUser(UserModel user)
        {
            var userIsCurrentPresenter = user.UserId == _explorerClient.Presenter.Value;
        
            user.IsPresenterStream.Value = _explorerClient.IsPresenter || userIsCurrentPresenter;
            user.PresenterToggleInteractable.Value = _explorerClient.IsPresenter && !userIsCurrentPresenter;
            user.PresenterToggleIsOn.Value = userIsCurrentPresenter;
        }
    
        /// <summary>
        /// The button shows only when we are the presenter and the row is neither the presenter nor
        /// the room creator; whether it can be pressed comes from the permission stream value.
        /// </summary>
        private void KickUserEnableChangedForUser(UserModel user, bool value)
        {
            user.KickButtonActive.Value = _explorerClient.IsPresenter && user.UserId != _explorerClient.Presenter.Value && user.UserId != _currentRoom?.CreatorId;
            user.KickButtonInteractable.Value = value;
        }

        private void MuteUserEnabledChangedForUser(UserModel user, bool args)
        {
            user.MuteButtonActive.Value = args;
        }

        private void OnUserConnectedChanged()
        {
            _lobbyUpdateQueued = true;
        }

        /// <summary>
        /// Zenject factory that takes the parent Transform the panel is built under.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, PlayerUiMultiplayerSettings>
        {
        }
    
        /// <summary>
        /// Tagged elements of the panel, resolved by CreateView in Construct.
        /// </summary>
        public class View
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("PlayerList")]
            public IMgList PlayerList { get; private set; }
        }
    
        /// <summary>
        /// One tag set serves both row kinds, which is why every tag is optional: separator rows
        /// only have the label, and user rows have the buttons.
        /// </summary>
        private class PlayerUiSettingsRowView
        {
            [UiTagRoot]
            public IMgButton Root { get; set; }

            [UiTag("txt_label", IsOptional = true)]
            public IMgText SeparatorText { get; set; }
        
            [UiTag("Mute", IsOptional = true)]
            public IMgToggle MuteToggle { get; set; }
        
            [UiTag("MuteAll", IsOptional = true)]
            public IMgToggle MuteAllToggle { get; set; }
        
            [UiTag("Kick", IsOptional = true)]
            public IMgButton KickButton { get; set; }
        
            [UiTag("ChangePresenter", IsOptional = true)]
            public IMgToggle ChangePresenterToggle { get; set; }
        }
    
        /// <summary>
        /// Per-user row state kept as reactive properties that the outer class writes and
        /// HookupView binds to whichever row currently shows the user. Subscriptions for a row go
        /// into CurrentRowSubscriptions, which is flushed when that row's view detaches, so the
        /// model can be bound again to a new row.
        /// </summary>
        public class UserModel : DisposableCollectorBase
        {
            private readonly ExplorerUserManager _explorerUserManager;
            private readonly ExplorerClient _explorerClient;
            private readonly ExplorerUser _explorerUser;
            private readonly PortalHelper.ApiRoom _currentRoom;
            private readonly string _userId;
            /// <summary>
            /// Shared offset list owned by the outer class; it is read here, never written.
            /// </summary>
            private readonly List<float> _positions;
            
            private View _view;
            
            public UserModel(ExplorerUserManager explorerUserManager, ExplorerClient explorerClient, ExplorerUser explorerUser,  PortalHelper.ApiRoom currentRoom, List<float> positions)
            {
                _explorerUserManager = explorerUserManager;
                _explorerClient = explorerClient;
                _explorerUser = explorerUser;
                _userId = explorerUser.UserId;
                _currentRoom = currentRoom;
                _positions = positions;
            }
            
            public DisposeGroup CurrentRowSubscriptions => _currentRowSubscriptions;
            public string UserId => _userId;
            public ReactiveProperty<PortalHelper.UserProfile> UserProfile => _userProfile;
            public ReactiveProperty<bool> PresenterToggleIsOn => _presenterToggleIsOn;
            public ReactiveProperty<bool> IsPresenterStream => _presenterToggleActive;
            public ReactiveProperty<bool> PresenterToggleInteractable => _presenterToggleInteractable;
            public ReactiveProperty<bool> KickButtonActive => _kickButtonActive;
            public ReactiveProperty<bool> KickButtonInteractable => _kickButtonInteractable;
            public ReactiveProperty<bool> MuteButtonActive => _muteButtonActive;
            public ReactiveProperty<bool> Highlight => _highlight;
            
            public IReadOnlyReactiveProperty<bool> IsConnected => _explorerUser.IsConnected;
            public IReadOnlyReactiveProperty<bool> IsInvited => _explorerUser.IsInvited;
            public IReadOnlyReactiveProperty<bool> IsMutedStream => _explorerUser.IsMuted;
            public bool IsAnon => _explorerUser.IsAnon;

            /// <summary>
            /// Holds only the subscriptions of the currently bound row; the model's own lifetime
            /// subscriptions go through the base collector.
            /// </summary>
            private readonly DisposeGroup _currentRowSubscriptions = new();
            private readonly ReactiveProperty<PortalHelper.UserProfile> _userProfile = new();
            private readonly ReactiveProperty<bool> _presenterToggleIsOn = new();
            private readonly ReactiveProperty<bool> _presenterToggleActive = new();
            private readonly ReactiveProperty<bool> _presenterToggleInteractable = new();
            private readonly ReactiveProperty<bool> _kickButtonActive = new();
            private readonly ReactiveProperty<bool> _kickButtonInteractable = new();
            private readonly ReactiveProperty<bool> _muteButtonActive = new();
            private readonly ReactiveProperty<bool> _highlight = new();

            /// <summary>
            /// Flushes row bindings first so no row subscription outlives the model.
            /// </summary>
            public override void Dispose()
            {
                _currentRowSubscriptions.Flush();
                base.Dispose();
            }

            /// <summary>
            /// Binds this model to a freshly attached row. With UniRx reactive properties each
            /// subscription below runs at once with the current value, in the order written. Later
            /// handlers can therefore override the active states that UpdateCurrentPresenter set,
            /// for example Kick, Mute and MuteAll.
            /// </summary>
            public void HookupView(IMgListRowModel rowModel)
            {
                _view = rowModel.View.Registry.CreateView<View>();
                // Detaching the row flushes this group, this subscription included, so reused rows
                // don't keep stale handlers.
                rowModel.ViewDetachedStream.Subscribe(() => CurrentRowSubscriptions.Flush()).AddTo(CurrentRowSubscriptions);

                var toggleDefaultColors = new ColorBlock
                {
                    normalColor = _view.ToggleDefaultColorBlockNormal,
                    highlightedColor = _view.ToggleDefaultColorBlockHighlighted,
                    pressedColor = _view.ToggleDefaultColorBlockClicked,
                    disabledColor = _view.ToggleDefaultColorBlockDisabled,
                };
                _view.ToggleDefaultColorBlock = toggleDefaultColors;

                // In the checked block the disabled color reuses the checked normal color, so a
                // disabled checked toggle looks the same as an enabled one.
                var toggleCheckedColors = new ColorBlock()
                {
                    normalColor = _view.ToggleCheckedColorBlockNormal,
                    highlightedColor = _view.ToggleCheckedColorBlockHighlighted,
                    pressedColor = _view.ToggleCheckedColorBlockClicked,
                    disabledColor = _view.ToggleCheckedColorBlockNormal
                };
                _view.ToggleCheckedColorBlock = toggleCheckedColors;
                
                _view.KickIcon.Color = _view.DefaultIconColor;
                _view.KickLabel.Color = _view.DefaultTextColor;

                _view.MutedIcon.Color = _view.CheckedIconColor;
                _view.UnmutedIcon.Color = _view.DefaultIconColor;
                
                // The mute toggles have click-toggling turned off and start unchecked; their state
                // is then set by UpdateMutedState and by the outer click handlers.
                _view.MuteToggle.ToggleOnClick = false;
                _view.MuteToggle.State = MgToggleStates.unchecked_off;
                
                _view.MuteAllToggle.ToggleOnClick = false;
                _view.MuteAllToggle.State = MgToggleStates.unchecked_off;

                _explorerClient.Presenter
                    .Subscribe(UpdateCurrentPresenter)
                    .AddTo(CurrentRowSubscriptions);
                
                Highlight
                    .Subscribe(UpdateHighlightState)
                    .AddTo(_currentRowSubscriptions);

                _explorerUser.Username
                    .Subscribe(UpdateUsername)
                    .AddTo(_currentRowSubscriptions);

                // Mute state is refreshed when either the user's mute flag or the presenter
                // changes.
                IsMutedStream.ParameterlessMerge(_explorerClient.Presenter)
                    .Subscribe(_ => UpdateMutedState())
                    .AddTo(CurrentRowSubscriptions);

                // Runs after UpdateCurrentPresenter for the same presenter change, so Mute All
                // stays visible only on the local user's row while they are presenter.
                _explorerClient.Presenter
                    .Subscribe(_ => UpdateClientPresenterStream())
                    .AddTo(CurrentRowSubscriptions);

                IsPresenterStream
                    .Subscribe(UpdateIsPresenter)
                    .AddTo(_currentRowSubscriptions);

                PresenterToggleInteractable
                    .Subscribe(UpdatePresenterToggleInteractable)
                    .AddTo(_currentRowSubscriptions);
            
                PresenterToggleIsOn
                    .Subscribe(UpdatePresenterToggleState)
                    .AddTo(_currentRowSubscriptions);

                KickButtonActive
                    .Subscribe(UpdateKickButtonActive)
                    .AddTo(_currentRowSubscriptions);
            
                KickButtonInteractable
                    .Subscribe(UpdateKickButtonInteractable)
                    .AddTo(_currentRowSubscriptions);

                MuteButtonActive
                    .Subscribe(UpdateMutebuttonActive)
                    .AddTo(_currentRowSubscriptions);
            
                _view.MuteToggle.ValueChangeStream
                    .Subscribe(UpdateMuteToggle)
                    .AddTo(CurrentRowSubscriptions);
            
                _view.MuteAllToggle.ValueChangeStream
                    .Subscribe(UpdateMuteAllToggle)
                    .AddTo(CurrentRowSubscriptions);
            
                // Sets the icons for the toggles just reset, since a state assigned in code may
                // not raise ValueChangeStream.
                UpdateToggleIcon(_view.MutedIcon, _view.UnmutedIcon, _view.MuteToggle.IsOn);
                UpdateToggleIcon(_view.MutedAllIcon, _view.UnmutedAllIcon, _view.MuteAllToggle.IsOn);
            }

            /// <summary>
            /// Hides all four row controls, then shows and places the ones this viewer may use, in
            /// order. Example: if we are presenter and the row is another non-creator user, Kick,
            /// Mute and SetPresenter take offsets 0, 1 and 2. If we are not presenter, our own row
            /// shows only Mute, and the presenter's row only SetPresenter.
            /// </summary>
            private void UpdateCurrentPresenter(string presenter)
            {
                // Both lists come from a pool and are returned at the end; they must not be kept
                // beyond this call.
                var visibleSelectables = ListPool<IMgSelectable>.Instance.Spawn();
                var hiddenSelectables = ListPool<IMgSelectable>.Instance.Spawn();

                hiddenSelectables.AddRange(new IMgSelectable[]
                {
                    _view.MuteAllToggle,
                    _view.KickButton,
                    _view.MuteToggle,
                    _view.SetPresenterToggle
                });

                if (presenter == _explorerClient.UserId)
                {
                    if (UserId == presenter)
                        visibleSelectables.Add(_view.MuteAllToggle);
                    else if (UserId != _currentRoom?.CreatorId)
                        visibleSelectables.Add(_view.KickButton);
                
                    visibleSelectables.Add(_view.MuteToggle);
                    visibleSelectables.Add(_view.SetPresenterToggle);
                }
                else
                {
                    if (UserId == _explorerClient.UserId)
                        visibleSelectables.Add(_view.MuteToggle);

                    if (UserId == presenter)
                        visibleSelectables.Add(_view.SetPresenterToggle);
                }

                // Every control is hidden first, so anything not in the visible list stays hidden.
                foreach (var selectable in hiddenSelectables)
                    selectable.gameObject.SetActive(false);

                var index = 0;
                foreach (var visibleSelectable in visibleSelectables)
                {
                    // Only as many controls as there are measured offsets are shown; with an empty
                    // offset list nothing is shown again.
                    if (_positions.Count <= index)
                        break;

                    visibleSelectable.gameObject.SetActive(true);
                    visibleSelectable.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Left, _positions[index]);
                    index++;
                }
                
                ListPool<IMgSelectable>.Instance.Despawn(hiddenSelectables);
                ListPool<IMgSelectable>.Instance.Despawn(visibleSelectables);
            }

            private void UpdateHighlightState(bool isHighlighted)
            {
                _view.Highlight.gameObject.SetActive(isHighlighted);
            }

            private void UpdateUsername(string username)
            {
                _view.Username.Text = username;
            }

            /// <summary>
            /// Sets the status icons and the toggle state from the user's mute flag, so the toggle
            /// always follows the real mute value, not the last click.
            /// </summary>
            private void UpdateMutedState()
            {
                var muted = IsMutedStream.Value;
                _view.SelfMutedIcon.gameObject.SetActive(muted);
                _view.NoMuteIcon.gameObject.SetActive(!muted);
                _view.MuteToggle.State = muted ? MgToggleStates.checked_on : MgToggleStates.unchecked_off;
            }

            private void UpdateClientPresenterStream()
            {
                _view.MuteAllToggle.gameObject.SetActive(_explorerClient.IsPresenter && UserId == _explorerClient.UserId);
            }

            /// <summary>
            /// Anonymous users never show the presenter toggle, whatever the presenter state.
            /// </summary>
            private void UpdateIsPresenter(bool isPresenter)
            {
                _view.SetPresenterToggle.gameObject.SetActive(isPresenter && !IsAnon);
            }

            private void UpdatePresenterToggleInteractable(bool isInteractable)
            {
                _view.SetPresenterToggle.interactable = isInteractable;
            }
            
            private void UpdatePresenterToggleState(bool isOn)
            {
                _view.SetPresenterToggle.State =  isOn ? MgToggleStates.checked_on : MgToggleStates.unchecked_off;
            }

            private void UpdateKickButtonActive(bool isActive)
            {
                _view.KickButton.gameObject.SetActive(isActive);
            }
            
            private void UpdateKickButtonInteractable(bool isInteractable)
            {
                _view.KickButton.interactable = isInteractable;
            }
            
            /// <summary>
            /// The local user's own row always shows its mute toggle; other rows follow the mute
            /// permission.
            /// </summary>
            private void UpdateMutebuttonActive(bool isActive)
            {
                if (UserId != _explorerClient.UserId)
                    _view.MuteToggle.gameObject.SetActive(isActive);
                else
                    _view.MuteToggle.gameObject.SetActive(true);
            }

            private void UpdateMuteToggle(ToggleValueChange value)
            {
                UpdateToggleIcon(_view.MutedIcon, _view.UnmutedIcon, value.IsOn);
            }

            private void UpdateMuteAllToggle(ToggleValueChange value)
            {
                UpdateToggleIcon(_view.MutedAllIcon, _view.UnmutedAllIcon, value.IsOn);
            }

            /// <summary>
            /// Shows exactly one of the two icons: the active one when the flag is true.
            /// </summary>
            private void UpdateToggleIcon(IMgImage activeIcon, IMgImage inactiveIcon, bool active)
            {
                activeIcon.gameObject.SetActive(active);
                inactiveIcon.gameObject.SetActive(!active);
            }
        
            /// <summary>
            /// Tagged elements and color values of one user row, resolved from the row's registry
            /// in HookupView.
            /// </summary>
            public class View
            {
                [UiTagRoot]
                public IMgControl RootPanel { get; set; }

                [UiTagRegistry]
                public IUiRegistry Registry { get; private set; }

                [UiTag("PlayerRow")]
                public IMgButton Button { get; private set; }

                [UiTag("txt_label")]
                public IMgText Username { get; private set; }

                [UiTag("RowSelect")]
                public IMgImage Highlight { get; private set; }

                [UiTag("Mute")]
                public IMgToggle MuteToggle { get; private set; }

                [UiTag("MutedIcon")]
                public IMgImage MutedIcon { get; private set; }

                [UiTag("UnmutedIcon")]
                public IMgImage UnmutedIcon { get; private set; }

                [UiTag("muteLabelText")]
                public IMgText MuteLabel { get; private set; }

                [UiTag("MuteAll")]
                public IMgToggle MuteAllToggle { get; private set; }

                [UiTag("MutedAllIcon")]
                public IMgImage MutedAllIcon { get; private set; }

                [UiTag("UnmutedAllIcon")]
                public IMgImage UnmutedAllIcon { get; private set; }

                [UiTag("SelfMutedImage")]
                public IMgImage SelfMutedIcon { get; private set; }

                [UiTag("UnmutedImage")]
                public IMgImage NoMuteIcon { get; private set; }

                [UiTag("Kick")]
                public IMgButton KickButton { get; private set; }

                [UiTag("KickIcon")]
                public IMgImage KickIcon { get; private set; }

                [UiTag("kickLabelText")]
                public IMgText KickLabel { get; private set; }

                [UiTag("ChangePresenter")]
                public IMgToggle SetPresenterToggle { get; private set; }

                [UiTag("PresenterIcon")]
                public IMgImage PresenterIcon { get; private set; }

                [UiTag("ChangePresenterLabelText")]
                public IMgText SetPresenterLabel { get; private set; }

                [UiTag("DefaultText")]
                public Color DefaultTextColor { get; private set; }

                [UiTag("DefaultIcon")]
                public Color DefaultIconColor { get; private set; }

                [UiTag("CheckedText")]
                public Color CheckedTextColor { get; private set; }

                [UiTag("CheckedIcon")]
                public Color CheckedIconColor { get; private set; }

                [UiTag("DefaultNormal")]
                public Color ToggleDefaultColorBlockNormal { get; private set; }

                [UiTag("DefaultHighlighted")]
                public Color ToggleDefaultColorBlockHighlighted { get; private set; }

                [UiTag("DefaultClicked")]
                public Color ToggleDefaultColorBlockClicked { get; private set; }

                [UiTag("Disabled")]
                public Color ToggleDefaultColorBlockDisabled { get; private set; }

                [UiTag("CheckedNormal")]
                public Color ToggleCheckedColorBlockNormal { get; private set; }

                [UiTag("CheckedHighlighted")]
                public Color ToggleCheckedColorBlockHighlighted { get; private set; }

                [UiTag("CheckedClicked")]
                public Color ToggleCheckedColorBlockClicked { get; private set; }

                /// <summary>
                /// Built in HookupView from the tagged colors above rather than resolved from a
                /// tag.
                /// </summary>
                public ColorBlock ToggleDefaultColorBlock { get; set; }

                public ColorBlock ToggleCheckedColorBlock { get; set; }
            }
        }
    }
}
