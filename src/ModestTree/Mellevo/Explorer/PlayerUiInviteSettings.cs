/*
 * Builds and runs an invite panel that lists project users other than the local user and lets the
 * local user invite them into the current multiplayer room. While the explorer client is
 * connected, each late tick checks a refresh flag and, if it is set, fetches the project's user
 * IDs and profiles. It reconciles them into a reactive dictionary whose add and remove events
 * create and delete list rows. Each row model tracks the user's invited state and the search
 * filter, and hides itself when filtered out or already invited. Construct must run after the
 * constructor to create the view and wire every subscription. The class also disconnects the local
 * user on a matching kick command, and reconnects the VoIP client after a connection error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiInviteSettings : DisposableCollectorBase, ILateTickable
    {
        /// <summary>
        /// Keyed by user ID; Construct subscribes to its add and remove events, so changing this
        /// dictionary is what adds or removes list rows.
        /// </summary>
        private readonly ReactiveDictionary<string, PortalHelper.UserProfile> _projectUsers = new();
        private readonly ReactiveProperty<bool> _show = new();
        /// <summary>
        /// Single-permit semaphore that is taken with a zero timeout, so an overlapping
        /// UpdateProjectUsers call returns at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _updatingProjectUsersLock = new(1, 1);

        private readonly InviteRowModel.Factory _inviteRowModelFactory;
        private readonly PermissionsManager _permissionsManager;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly TickableManager _tickableManager;
        private readonly ExplorerClient _explorerClient;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        private readonly IVoipClient _voipClient;
        private readonly IUiFactory _uiFactory;
        private readonly SignalBus _signalBus;
        private readonly Transform _parent;

        private View _view;
        private bool _isUserListeningToBeingKicked;
        /// <summary>
        /// Refresh intent, polled by LateTick. Showing the panel or a null user fetch sets it, and
        /// only a completed reconciliation clears it.
        /// </summary>
        private bool _updateProjectUsers;

        public bool Show
        {
            get { return _show.Value; }
            set
            {
                if (value)
                {
                    // While the flag stays set, every late tick starts another update attempt; the
                    // semaphore drops attempts that overlap a running one.
                    _updateProjectUsers = true;
                }
                _show.Value = value;
            }
        }

        public PlayerUiInviteSettings(
            InviteRowModel.Factory inviteRowModelFactory,
            PermissionsManager permissionsManager,
            ProductSceneSettings sceneSettings,
            TickableManager tickableManager,
            ExplorerClient explorerClient,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            ICommonPopupHandler popupHandler,
            IVoipClient voipClient,
            IUiFactory uiFactory,
            SignalBus signalBus,
            Transform parent)
        {
            _inviteRowModelFactory = inviteRowModelFactory;
            _permissionsManager = permissionsManager;
            _sceneSettings = sceneSettings;
            _tickableManager = tickableManager;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _popupHandler = popupHandler;
            _voipClient = voipClient;
            _uiFactory = uiFactory;
            _signalBus = signalBus;
            _parent = parent;
        }

        /// <summary>
        /// Runs after the constructor: registers for late ticks, creates the view filled to its
        /// parent, and wires rows, sorting, search and visibility.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _tickableManager.AddLate(this);

            _view = _uiFactory
                .Create(_parent)
                .CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            _projectUsers.ObserveAdd().Subscribe(OnProjectUserAdded).AddTo(this);
            _projectUsers.ObserveRemove().Subscribe(OnProjectUserRemoved).AddTo(this);

            _view.InviteList.ViewAttachedStream.Subscribe(InviteListPopulator).AddTo(this);
            // Rows sort by full name using string.Compare, which is culture-sensitive.
            _view.InviteList.SortFunction = (row1, row2) =>
            {
                var user1 = (InviteRowModel)row1.Tags.MainTag;
                var user2 = (InviteRowModel)row2.Tags.MainTag;
                return string.Compare(user1.FullName, user2.FullName);
            };

            _view.SearchBar.ValueChangeStream
                .Subscribe(_ => OnSearchBarValueChanged())
                .AddTo(this);

            _show
                .Subscribe(OnVisibilityChanged)
                .AddTo(this);

            // The first fetch and the kick subscription happen only if the client is connected at
            // construction time; the bool records this so Dispose unsubscribes only what was
            // subscribed.
            if (_explorerClient.IsConnected.Value)
            {
                _asyncProcessor.Process(UpdateProjectUsers());

                _explorerClient.SubscribeToCommand(CommandTypes.KickUser, OnUserKicked);
                _isUserListeningToBeingKicked = true;
            }

            _voipClient.ConnectionError += OnVoipConnectionError;
        }

        /// <summary>
        /// Disconnects at once and defers reconnection to an async step.
        /// </summary>
        private void OnVoipConnectionError(string message)
        {
            _voipClient.Disconnect();

            _asyncProcessor.Process(OnVoipConnectionErrorAsync(message));
        }

        private async Task OnVoipConnectionErrorAsync(string message)
        {
            Log.Info("PlayerUiInviteSettings - OnVoipConnectionErrorAsync - reconnecting");

            // Waiting one frame means Reconnect runs on a later frame than the Disconnect issued
            // in the error handler.
            await Awaiters.NextFrame;

            _voipClient.Reconnect();
        }

        /// <summary>
        /// Undoes Construct in turn: the VoIP handler, late-tick registration, view, and kick
        /// subscription (only if one was made), then lets the base class dispose the collected
        /// subscriptions.
        /// </summary>
        public override void Dispose()
        {
            _voipClient.ConnectionError -= OnVoipConnectionError;

            _tickableManager.RemoveLate(this);

            _uiFactory.DespawnView(_view);
            _view = null;

            if (_isUserListeningToBeingKicked)
            {
                _explorerClient.UnsubscribeFromCommand(CommandTypes.KickUser, OnUserKicked);
                _isUserListeningToBeingKicked = false;
            }

            base.Dispose();
        }

        public void LateTick()
        {
            // No refresh is attempted while disconnected, because UpdateProjectUsers asserts a
            // connected client.
            if (!_explorerClient.IsConnected.Value)
            {
                return;
            }

            // Ticking is cheap, only start updating if the user refresh intent has been flagged
            if (_updateProjectUsers)
            {
                _asyncProcessor.Process(UpdateProjectUsers());
            }
        }

        private void OnVisibilityChanged(bool show)
        {
            _view.Root.gameObject.SetActive(show);
        }

        private void OnUserKicked(CommandMessage message)
        {
            Log.Info($"Kick user received: '{message.Name}'");

            // Only a kick naming the local user's ID acts. It drops both connections and raises a
            // critical error that does not allow reconnecting.
            if (message.Name == _sceneSettings.Server.UserId)
            {
                Log.Info($"Kick user match '{_sceneSettings.Server.UserId}'");
                _explorerClient.Disconnect("Disconnecting");
                _voipClient.Disconnect();

                _signalBus.Fire(new LoadCriticalErrorSignal(
                    "You have been kicked from the room",
                    canReconnect: false));
            }
        }

        /// <summary>
        /// Runs when a row's view is attached. MainTag holds the InviteRowModel added in
        /// OnProjectUserAdded, which then builds its label and click handling.
        /// </summary>
        private void InviteListPopulator(IMgListRowModel model)
        {
            (model.Tags.MainTag as InviteRowModel).HookupView(model);
        }

        /// <summary>
        /// Each search change re-filters every existing row against the current text.
        /// </summary>
        private void OnSearchBarValueChanged()
        {
            foreach (var row in _view.InviteList.Rows)
            {
                (row.Tags.MainTag as InviteRowModel).ApplyFilter(_view.SearchBar.Text);
            }
        }

        /// <summary>
        /// Requires a connected client, the invite permission, and the free lock, in that order. It
        /// then fetches the project's user IDs and reconciles the dictionary.
        /// </summary>
        private async Task UpdateProjectUsers()
        {
            Assert.That(_explorerClient.IsConnected.Value);

            // Returning here leaves the refresh flag set, so LateTick keeps retrying every frame
            // until the permission is enabled.
            if (!_permissionsManager.InviteCancelInviteEnabledStream.Value)
            {
                return;
            }

            if (!_updatingProjectUsersLock.Wait(TimeSpan.Zero))
            {
                return;
            }

            try
            {
                var updatedUsers = await _portalHelper.ParseProjectUsers(_sceneSettings.Server.OnlineProjectId);

                // A null fetch sets the flag again so the next late tick retries.
                if (updatedUsers == null)
                {
                    _updateProjectUsers = true;
                    return;
                }

                await UpdateProjectUserDictionary(updatedUsers.ToList());
                _updateProjectUsers = false;
            }
            finally
            {
                _updatingProjectUsersLock.Release();
            }
            
        }

        /// <summary>
        /// Reconciles in two passes. Example: current {a, b}, fetched [b, c] → a is removed, c's
        /// profile is fetched and added, and b is untouched.
        /// </summary>
        private async Task UpdateProjectUserDictionary(List<string> updatedUsers)
        {
            var pooledList = ListPool<string>.Instance.Spawn();

            // IDs to remove are collected first, because removing from the dictionary while
            // enumerating it would break the enumeration.
            foreach (var entry in _projectUsers)
            {
                if (!updatedUsers.Contains(entry.Key))
                {
                    pooledList.Add(entry.Key);
                }
            }

            foreach (var removedUser in pooledList)
            {
                _projectUsers.Remove(removedUser);
            }
            ListPool<string>.Instance.Despawn(pooledList);

            foreach (var userId in updatedUsers)
            {
                // The local user is never added, so it never gets an invite row.
                if (!_projectUsers.ContainsKey(userId) && userId != _sceneSettings.Server.UserId)
                {
                    // Profiles are awaited one at a time. A null profile is skipped, and that user
                    // is tried again only on a later refresh.
                    var userProfile = await _portalHelper.GetUserProfile(userId);

                    if (userProfile != null)
                    {
                        _projectUsers.Add(userId, userProfile);
                    }
                }
            }
        }

        private void OnProjectUserAdded(DictionaryAddEvent<string, PortalHelper.UserProfile> args)
        {
            var user = args.Value;
            // The factory takes the profile's name and then its ID, matching the row model's
            // constructor order.
            var rowModel = _inviteRowModelFactory.Create(user.name, user.id);

            _view.InviteList.AddRow(rowModel);
            // Filtering at once makes a row added during a search match the current text.
            rowModel.ApplyFilter(_view.SearchBar.Text);
        }

        private void OnProjectUserRemoved(DictionaryRemoveEvent<string, PortalHelper.UserProfile> args)
        {
            var removedUser = args.Value;

            // The row is found by matching its model's user ID against the removed profile's ID.
            var removedUserModel = _view.InviteList.Rows
                .Select(row => row.Tags.MainTag as InviteRowModel)
                .First(row => row.UserId == removedUser.id);

            _view.InviteList.RemoveRow(removedUserModel);
        }

        /// <summary>
        /// Per-user row state: it combines the room user's invited flag with the search filter and
        /// sends invites when the row is clicked.
        /// </summary>
        public class InviteRowModel : DisposableCollectorBase
        {
            private readonly ReactiveProperty<bool> _isInvited = new();
            private readonly ReactiveProperty<bool> _isFilteredOut = new();

            private readonly ExplorerUserManager _explorerUserManager;
            private readonly ProductSceneSettings _sceneSettings;
            private readonly ExplorerClient _explorerClient;
            private readonly AsyncProcessor _asyncProcessor;
            private readonly PortalHelper _portalHelper;

            private readonly string _userId;
            private readonly string _fullName;

            private IMgListRowModel _rowModel;
            private View _view;
            private bool _isInviting;

            public string FullName => _fullName;
            public string UserId => _userId;

            public InviteRowModel(
                ExplorerUserManager explorerUserManager,
                ProductSceneSettings sceneSettings,
                ExplorerClient explorerClient,
                AsyncProcessor asyncProcessor,
                PortalHelper portalHelper,
                string fullName,
                string userId)
            {
                _explorerUserManager = explorerUserManager;
                _sceneSettings = sceneSettings;
                _explorerClient = explorerClient;
                _asyncProcessor = asyncProcessor;
                _portalHelper = portalHelper;

                _fullName = fullName;
                _userId = userId;

                // If the user is already in the room's user dictionary, subscribe now. Otherwise
                // wait for the first add with this key; Take(1) ensures only one subscription.
                if (_explorerUserManager.UserDictionary.TryGetValue(_userId, out var user))
                {
                    AddExplorerUserManagerSubscriptions(user);
                }
                else
                {
                    _explorerUserManager.UserDictionary
                        .ObserveAdd()
                        .Where(args => args.Key == _userId)
                        .Take(1)
                        .Subscribe(args => AddExplorerUserManagerSubscriptions(args.Value))
                        .AddTo(this);
                }

                // A change to either the filter or the invited state recomputes row visibility.
                _isFilteredOut.Merge(_isInvited)
                    .Subscribe(_ => UpdateVisibilityState())
                    .AddTo(this);
            }

            /// <summary>
            /// Creates the row's sub-view from the row's own registry and sets its label. The click
            /// subscription is tied to the row's view disposables, so it lives only as long as the
            /// attached view.
            /// </summary>
            public void HookupView(IMgListRowModel rowModel)
            {
                _view = rowModel.View.Registry.CreateView<View>();
                _rowModel = rowModel;
                _view.Label.Text = GetDisplayText();

                rowModel.Events.ControlPress.Subscribe(_ => OnInviteClicked()).AddTo(rowModel.ViewDisposables);
                // Visibility is applied here because changes made before a row model existed were
                // skipped.
                UpdateVisibilityState();
            }

            private string GetDisplayText()
            {
                var sizeText = 24;
                var colorText = "grey";

                // Example: name "Ann", ID "u1" gives "Ann
                // <size=24><color=grey>(u1)</color></size>" as rich text.
                return $"{_fullName} <size={sizeText}><color={colorText}>({_userId})</color></size>";
            }

            private void AddExplorerUserManagerSubscriptions(ExplorerUser user)
            {
                Assert.That(user.UserId == _userId, $"Event for user '{user.UserId}' not that same as model '{_userId}'");

                user.IsInvited
                    .Subscribe(isinvited =>
                    {
                        _isInvited.Value = isinvited;
                    })
                    .AddTo(this);
            }

            public void ApplyFilter(string filter)
            {
                if (string.IsNullOrEmpty(filter))
                {
                    _isFilteredOut.Value = false;
                    return;
                }

                // Hidden only when neither the name nor the ID contains the filter, ignoring case;
                // e.g. "an" keeps "Ann" whatever its ID.
                _isFilteredOut.Value = !_fullName.CaseInsensitiveContains(filter) &&
                    !_userId.CaseInsensitiveContains(filter);
            }

            private void UpdateVisibilityState()
            {
                // Before HookupView there is no row to update.
                if (_rowModel == null)
                {
                    return;
                }

                // Visible only when the row passes the filter and the user is not invited, so
                // invited users drop out of the list.
                _rowModel.IsVisible = (!_isFilteredOut.Value && !_isInvited.Value);
            }

            private void OnInviteClicked()
            {
                // Ignores clicks while an invite is in flight; the finally block clears the flag
                // even when the request fails or throws.
                if (_isInviting)
                {
                    return;
                }

                _isInviting = true;
                _asyncProcessor.Process(InvitePlayerAsync());
            }

            private async Task InvitePlayerAsync()
            {
                try
                {
                    var result = await _portalHelper.AddUserToRoom(_sceneSettings.Server.MultiplayerRoomId, _fullName, _userId);
                    // Success requires the returned room user list to contain this ID. Otherwise
                    // the error is logged, and no command is sent or invited state set.
                    if (result == null || !result.users.Contains(_userId))
                    {
                        Log.Error($"Failed to invite the user '{_userId}' to the room");
                        return;
                    }

                    _explorerClient.IssueInviteUserCommand(_userId);

                    // Setting the flag here hides the row at once, without waiting for the room
                    // user's own invited stream.
                    _isInvited.Value = true;
                }
                finally
                {
                    _isInviting = false;
                }
            }

            public class View
            {
                [UiTagRoot] public IMgControl RootPanel { get; set; }
                [UiTagRegistry] public IUiRegistry Registry { get; private set; }

                [UiTag("txt_label")] public IMgText Label { get; private set; }
            }

            /// <summary>
            /// Zenject placeholder whose two string arguments are the full name, then the user ID.
            /// </summary>
            public class Factory : PlaceholderFactory<string, string, InviteRowModel>
            {
            }

        }

        public class View
        {
            [UiTagRegistry] public IUiRegistry Registry { get; private set; }
            [UiTagRoot] public IMgControl Root { get; private set; }

            [UiTag("InputField", "SearchInvites")] public IMgInputField SearchBar { get; private set; }
            [UiTag("InviteList")] public IMgList InviteList { get; private set; }
        }

        /// <summary>
        /// Zenject placeholder that takes the parent transform the panel view is created under.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, PlayerUiInviteSettings>
        {
        }
    }
}
