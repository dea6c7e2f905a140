/*
 * Keeps two sets of multiplayer room models, keyed by room id: rooms the current user hosts and
 * rooms they are invited to. Each set is mirrored into every registered InvitesView.
 * UpdateRoomsList fetches rooms and invite notifications from the portal, compares them with the
 * dictionaries, and sets a dirty flag. LateTick then rebuilds every active view's rows, sorted by
 * time, and a once-a-second loop started in Initialize refreshes the elapsed-time labels until
 * Dispose cancels it. TryEnterRoom takes a clicked room through license, project access, popup,
 * version, download and launch steps, reporting progress through status signals. The
 * _updatingInvites flag allows one refresh at a time and holds back LateTick's rebuild until that
 * refresh finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Frontend;
using Debug = UnityEngine.Debug;

namespace ModestTree.Mellevo.Explorer
{
    public class InvitesController : DisposableCollectorBase, IInitializable, ILateTickable
    {
        /// <summary>
        /// One room's server data plus the row views that show it; the same model is added as a row
        /// to every active view, so its views and subscriptions are keyed by view.
        /// </summary>
        public class RoomModel : DisposableCollectorBase
        {
            /// <summary>
            /// Emits this model when any of its rows is pressed; AddRoomToList subscribes the
            /// controller's SelectInvite to it.
            /// </summary>
            public readonly Subject<RoomModel> RoomClickedStream = new Subject<RoomModel>();
            /// <summary>
            /// Filled when a row's view attaches and emptied on detach, so text and time updates
            /// reach only rows that currently have a view.
            /// </summary>
            readonly Dictionary<InvitesView, InvitesView.RoomView> _roomViews = new Dictionary<InvitesView, InvitesView.RoomView>();
            /// <summary>
            /// Per-view groups holding the attach and detach subscriptions; each group is flushed
            /// when its row is removed or the model is disposed.
            /// </summary>
            readonly Dictionary<InvitesView, DisposeGroup> _roomDisposables = new Dictionary<InvitesView, DisposeGroup>();
            PortalHelper.ApiRoom _room;
            /// <summary>
            /// UTC moment used for the elapsed-time labels and for sorting: the creation date for
            /// the host, or the invite notification time for an invitee; null when no matching
            /// notification was found or parsing failed.
            /// </summary>
            DateTime? _initializationTime;

            public PortalHelper.ApiRoom Room => _room;
            public DateTime? InitializationTime => _initializationTime;

            /// <summary>
            /// Flushes every per-view group before the base dispose, so attach and detach handlers
            /// stop reaching this model.
            /// </summary>
            public override void Dispose()
            {
                foreach (var rowViewDisposable in _roomDisposables.Values)
                {
                    rowViewDisposable.Flush();
                }

                base.Dispose();
            }

            /// <summary>
            /// Called from AddRoomToList; only the title of already attached rows is refreshed
            /// here, and the time labels change on the next UpdateDisplayTime.
            /// </summary>
            public void UpdateRoom(PortalHelper.ApiRoom room, DateTime? initializationTime)
            {
                _room = room;
                _initializationTime = initializationTime;
                foreach (var roomView in _roomViews.Values)
                {
                    roomView.Text.SetTextWithEllipsis(_room.ProjectName);
                }
            }

            /// <summary>
            /// A null InitializationTime leaves the span at zero, which IndexedTime turns into two
            /// empty labels.
            /// </summary>
            public void UpdateDisplayTime()
            {
                var timeDifference = TimeSpan.Zero;
                if (InitializationTime.HasValue)
                {
                    var now = DateTime.UtcNow;
                    timeDifference = now.Subtract(InitializationTime.Value);
                }

                foreach (var roomView in _roomViews.Values)
                {
                    // The span is the same for every view, so each attached row shows identical
                    // labels.
                    IndexedTime(timeDifference, out var minorTime, out var majorTime);
                    roomView.MajorTime.Text = majorTime;
                    roomView.MinorTime.Text = minorTime;
                }
            }

            /// <summary>
            /// Called by LateTick right after AddRow for this view; the group is created on first
            /// use and reused on later rebuilds for the same view.
            /// </summary>
            public void OnRowModelAdded(InvitesView view, IMgListRowModel rowModel)
            {
                if (!_roomDisposables.TryGetValue(view, out var groupDisposable))
                {
                    groupDisposable = new DisposeGroup();
                    _roomDisposables[view] = groupDisposable;
                }

                // Row views can attach after the row is added, so the room view is built in the
                // attach handler rather than here.
                rowModel.ViewAttachedStream
                    .Subscribe(_ => OnInvitesViewAttached(view, rowModel))
                    .AddTo(groupDisposable);

                rowModel.ViewDetachedStream
                    .Subscribe(_ => OnInvitesViewDetached(view, rowModel))
                    .AddTo(groupDisposable);
            }

            /// <summary>
            /// Removing the group from the dictionary means a later OnRowModelAdded for the same
            /// view starts with a fresh group.
            /// </summary>
            public void OnRowModelRemoved(InvitesView view)
            {
                var disposable = _roomDisposables.TryGetValueAndRemove(view);
                // Can be null during shutdown
                disposable?.Flush();
            }

            /// <summary>
            /// Builds the room view through the row's view registry, records it for this view,
            /// wires the press event, and fills every label.
            /// </summary>
            void OnInvitesViewAttached(InvitesView view, IMgListRowModel rowModel)
            {
                var roomView = rowModel.View.Registry.CreateView<InvitesView.RoomView>();

                // Dictionary.Add throws if this view already has a room view, so a detach must
                // come before a second attach for the same view.
                _roomViews.Add(view, roomView);


                // The press subscription goes into the row's ViewDisposables, so it follows the
                // row view's lifetime rather than the model's.
                rowModel.Events.ControlPress
                    .Subscribe(_ => OnRoomClicked())
                    .AddTo(rowModel.ViewDisposables);

                // Runs after the view is recorded, so the new row gets time labels at once instead
                // of waiting up to a second for the loop.
                UpdateDisplayTime();
                roomView.Text.SetTextWithEllipsis(Room.ProjectName);
                // The subtitle shows the creator id as plain text.
                roomView.SubText.Text = Room.CreatorId.ToString();
                roomView.Text.Color = roomView.SingleProjectColor;
                roomView.SubText.Color = roomView.SecondaryTextColor;
                roomView.MajorTime.Color = roomView.SingleProjectColor;
                roomView.MinorTime.Color = roomView.SingleProjectColor;
            }

            void OnInvitesViewDetached(InvitesView view, IMgListRowModel rowModel)
            {
                _roomViews.Remove(view);
            }

            void OnRoomClicked()
            {
                RoomClickedStream.OnNext(this);
            }

            /// <summary>
            /// Comparison for List.Sort: rooms without a time come first, then timed rooms newest
            /// first, because b is compared to a. Example: a at 10:00 and b at 11:00 gives 1, so a
            /// sorts after b.
            /// </summary>
            public static int CompareByInitializationTime(RoomModel a, RoomModel b)
            {
                if (!a.InitializationTime.HasValue && !b.InitializationTime.HasValue)
                    return 0;
                if (!a.InitializationTime.HasValue)
                    return -1;
                if (!b.InitializationTime.HasValue)
                    return 1;

                return b.InitializationTime.Value.CompareTo(a.InitializationTime.Value);
            }
        }
        
        /// <summary>
        /// Hosted and invited rooms are kept apart; a room the user created goes only into the
        /// hosted set, even though the user is also listed in it.
        /// </summary>
        readonly Dictionary<string, RoomModel> _hostedRooms = new Dictionary<string, RoomModel>();
        readonly Dictionary<string, RoomModel> _invitedRooms = new Dictionary<string, RoomModel>();
        readonly ProjectDownloadController _projectDownloadController;
        readonly ProductVersionController _productVersionController;
        readonly FileManifestCache _fileManifestCache;
        readonly LaunchController _launchController;
        readonly PopupController _popupController;
        readonly AsyncProcessor _asyncProcessor;
        readonly ProjectsHelper _projectsHelper;
        readonly LicenseHelper _licenseHelper;
        readonly PortalHelper _portalHelper;
        readonly SignalBus _signalBus;
        /// <summary>
        /// Fed by SelectInvite when a row is clicked.
        /// </summary>
        readonly Subject<RoomModel> _selectRoomStream = new Subject<RoomModel>();
        /// <summary>
        /// Fed by the clear-all-invites button through ClearAllInvites.
        /// </summary>
        readonly Subject _closeInvitesStream = new Subject();
        /// <summary>
        /// Fed by the close-all-rooms button through CloseAllRooms.
        /// </summary>
        readonly Subject _closeRoomsStream = new Subject();
        /// <summary>
        /// Views that LateTick rebuilds and that the removal handlers update; kept by RegisterView
        /// and UnregisterView.
        /// </summary>
        readonly List<InvitesView> _activeViews = new List<InvitesView>();
        /// <summary>
        /// Both token sources are created in Initialize and cancelled in Dispose.
        /// </summary>
        private CancellationTokenSource _invitePollCancelationTokenSource;
        private CancellationTokenSource _updateRoomTimesTokenSource;
        /// <summary>
        /// True while UpdateRoomsList is between its server calls; it makes overlapping refreshes
        /// return early and holds back the LateTick rebuild.
        /// </summary>
        private bool _updatingInvites;
        /// <summary>
        /// Set whenever either dictionary changes and consumed by LateTick.
        /// </summary>
        private bool _invitesDirty;

        public InvitesController(
            ProjectDownloadController projectDownloadController, 
            ProductVersionController productVersionController,
            FileManifestCache fileManifestCache,
            LaunchController launchController,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectsHelper,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _projectDownloadController = projectDownloadController;
            _productVersionController = productVersionController;
            _fileManifestCache = fileManifestCache;
            _launchController = launchController;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectsHelper = projectsHelper;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _invitePollCancelationTokenSource =  new CancellationTokenSource();
            _updateRoomTimesTokenSource =  new CancellationTokenSource();
            // The time loop runs on the async processor and checks its token once per pass, so it
            // ends within about a second after Dispose cancels it.
            _asyncProcessor.Process(UpdateAllRoomTimes(_updateRoomTimesTokenSource.Token));
        }

        public override void Dispose()
        {
            // The null-conditional calls cover a Dispose that comes before Initialize has created
            // the sources.
            _invitePollCancelationTokenSource?.Cancel();
            _updateRoomTimesTokenSource?.Cancel();

            base.Dispose();
        }

        /// <summary>
        /// Rebuilds at most once per frame, and only when the sets changed and no refresh is in
        /// progress, so views never show a half-applied update.
        /// </summary>
        public void LateTick()
        {
            if (_invitesDirty && !_updatingInvites)
            {
                _invitesDirty = false;
                var totalHostedRooms = _hostedRooms.Count;
                // Sorted copies are made once and shared by all views: rooms without a time first,
                // then the newest.
                var hostedRooms = _hostedRooms.Values.ToList();
                hostedRooms.Sort(RoomModel.CompareByInitializationTime);
                var totalInvitedRooms = _invitedRooms.Count;
                var invitedRooms = _invitedRooms.Values.ToList();
                invitedRooms.Sort(RoomModel.CompareByInitializationTime);
                foreach (var invitesView in _activeViews)
                {
                    // Each view is rebuilt from scratch rather than patched, and each new row
                    // registers its attach and detach handlers through OnRowModelAdded.
                    invitesView.Panel.HostedRoomsList.ClearRows();
                    invitesView.Panel.InvitedRoomsList.ClearRows();

                    foreach (var hostedRoom in hostedRooms)
                    {
                        var postRowModel = invitesView.Panel.HostedRoomsList.AddRow(hostedRoom);
                        hostedRoom.OnRowModelAdded(invitesView, postRowModel);
                    }
                    foreach (var invitedRoom in invitedRooms)
                    {
                        var postRowModel = invitesView.Panel.InvitedRoomsList.AddRow(invitedRoom);
                        invitedRoom.OnRowModelAdded(invitesView, postRowModel);
                    }

                    // The empty-state texts and the bulk action buttons are switched from the same
                    // counts, so exactly one of each pair is visible.
                    invitesView.Panel.NoHostedRoomsText.gameObject.SetActive (totalHostedRooms == 0);
                    invitesView.Panel.CloseAllRoomsButton.gameObject.SetActive (totalHostedRooms > 0);
                    invitesView.Panel.NoInvitesText.gameObject.SetActive (totalInvitedRooms == 0);
                    invitesView.Panel.ClearAllInvitesButton.gameObject.SetActive (totalInvitedRooms > 0);
                }
            }
        }

        /// <summary>
        /// A newly registered view gets no rows until the next dirty rebuild; its button
        /// subscriptions are added to the view with AddTo, and UnregisterView does not touch them.
        /// </summary>
        public void RegisterView(InvitesView view)
        {
            _activeViews.Add(view);
            view.Panel.ClearAllInvitesButton.Events.ControlPress
                .Subscribe(_ => ClearAllInvites())
                .AddTo(view);
            view.Panel.CloseAllRoomsButton.Events.ControlPress
                .Subscribe(_ => CloseAllRooms())
                .AddTo(view);
        }

        public void UnregisterView(InvitesView view)
        {
            _activeViews.Remove(view);
        }

        async Task UpdateAllRoomTimes(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Each pass works on a snapshot list of each dictionary's values.
                var hostedRooms = _hostedRooms.Values.ToList();
                for (var hostedRoomIndex = 0; hostedRoomIndex < hostedRooms.Count; hostedRoomIndex++)
                {
                    hostedRooms[hostedRoomIndex].UpdateDisplayTime();
                }
                var invitedRooms = _invitedRooms.Values.ToList();
                for (var invitedRoomIndex = 0; invitedRoomIndex < invitedRooms.Count; invitedRoomIndex++)
                {
                    invitedRooms[invitedRoomIndex].UpdateDisplayTime();
                }

                // The loop waits one second between passes, which sets how often the labels
                // change.
                await Awaiters.Seconds(1);
            }
        }

        /// <summary>
        /// Drops the model's row from every active view, flushes that view's subscriptions, then
        /// disposes the model; the caller has already removed it from the dictionary.
        /// </summary>
        void OnHostedRoomRemoved(RoomModel model)
        {
            foreach(var invitesView in _activeViews)
            {
                invitesView.Panel.HostedRoomsList.RemoveRow(model);
                model.OnRowModelRemoved(invitesView);
            }

            model.Dispose();
        }
        /// <summary>
        /// Mirrors OnHostedRoomRemoved for the invited list.
        /// </summary>
        void OnInvitedRoomRemoved(RoomModel model)
        {
            foreach(var invitesView in _activeViews)
            {
                invitesView.Panel.InvitedRoomsList.RemoveRow(model);
                model.OnRowModelRemoved(invitesView);
            }

            model.Dispose();
        }

        void SelectInvite(RoomModel roomData)
        {
            _selectRoomStream.OnNext(roomData);
        }

        /// <summary>
        /// Returns true only when the multiplayer launch succeeds; every other path, including
        /// DELETE and any popup result other than OK, ends in false. The order is license, server
        /// access, local project lookup, languages, popup, version check, download, and launch.
        /// </summary>
        async Task<bool> TryEnterRoom(RoomModel roomModel, CancellationToken token)
        {
            // Clear current status messages
            SetStatusText();

            // isHost is passed to the popup and decides whether DELETE closes the room or declines
            // the invite.
            var isHost = roomModel.Room.CreatorId == ApiHelper.UserId;

            // Make sure we have license to use Explorer
            if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
            {
                SetStatusText("Checking license...");
                // The grant is requested for the room's project; a failed grant shows its message
                // and stops the join.
                var getGrantResult = await _licenseHelper.TryGrant(
                    ApiHelper.ApiUrl, 
                    ApiHelper.UserId, 
                    ApiHelper.AccessToken,
                    roomModel.Room.ProjectId);

                SetStatusText();
                if (getGrantResult.Successful)
                {
                    Log.Info("Successfully granted license.");
                }
                else
                {
                    SetStatusText(getGrantResult.Message, true);
                    Log.Error("Failed to get a grant for the license. "+getGrantResult.Message);
                    return false;
                }
            }

            SetStatusText("Getting project data...");
            // A null server project means the user cannot reach it, and it is checked before any
            // local lookup.
            var serverProject = await _portalHelper.ParseProjectId(roomModel.Room.ProjectId);
            SetStatusText();

            if (serverProject == null)
            {
                SetStatusText("User does not have access to the project. Has the project been deleted from the server?", true);
                Log.Error($"User does not have access to the project with ID '{roomModel.Room.ProjectId}'");
                return false;
            }

            // The local project cache is tried first; on a miss the online list is refreshed once
            // and the lookup is retried.
            var project = _projectsHelper.GetProjectById(roomModel.Room.ProjectId);
            if (project == null)
            {
                await _projectsHelper.RefreshOnlineProjects(token);
                project = _projectsHelper.GetProjectById(roomModel.Room.ProjectId);
                if (project == null)
                {
                    SetStatusText("User does not have access to the project. Has the project been deleted from the server?", true);
                    Log.Error($"User does not have access to the project with ID '{roomModel.Room.ProjectId}'");
                    return false;
                }
            }

            List<string> projectLanguages = new List<string>();
            // Languages come from local manifests when the project is on disk; otherwise the
            // server's common languages are used.
            if (project != null && project.HasValidLocalPath)
            {
                projectLanguages = _fileManifestCache.GetLanguagesFromExistingManifestsInDir(project.LocalPath);
            }
            else
            {   
                projectLanguages = serverProject.CommonLanguages.ToList();
            }

            var action = await _popupController.ShowMultiplayerPopup(roomModel.Room.CreatorId, roomModel.Room.ProjectName, projectLanguages, isHost);
            if (action == EntryPointPopupBase.SelectedActions.OK)
            {
                SetStatusText("Checking for Xplorer updates...");

                var productVersionResult = await _productVersionController.StartProductVersion(
                    ApiHelper.ApiUrl,
                    false,
                    token);

                // An incompatible version with a pending update clears the status and continues;
                // an incompatible version with no update stops the join.
                if (!productVersionResult.IsCompatibleVersion)
                {
                    if (productVersionResult.WillUpdate)
                    {
                        SetStatusText();
                    }
                    else
                    {
                        SetStatusText("Update Xplorer to create a room", true);
                        return false;
                    }
                }
                else
                {
                    SetStatusText();
                }

                // A download is needed when the project is not on disk or not synced.
                if (!project.HasValidLocalPath || !project.IsSynced)
                {
                    var downloadResult = await _projectDownloadController.StartProjectDownload(
                        project,
                        true,
                        token);


                    // A failed download sets a message and stops the join.
                    if (downloadResult.Status != ProjectDownloadController.DownloadStatuses.Succeeded)
                    {
                        // The message depends on whether an older local copy exists.
                        if (project.HasValidLocalPath)
                        {
                            SetStatusText("Project needs to be updated before joining the room", true);
                        }
                        else
                        {
                            SetStatusText("You do not have the room's project", true);
                        }
                        return false;
                    }
                }

                // An invalid manifest skips the launch and falls through to false.
                if (project.IsManifestValid)
                {
                    var success = await _launchController.TryLaunchMultiplayer(
                        project,
                        roomModel.Room.Id,
                        token);

                    // Only return true if the scene actually launched.
                    if (success)
                    {
                        return true;
                    }
                }
            }
            else if (action == EntryPointPopupBase.SelectedActions.DELETE)
            {
                // On DELETE the host closes the room for everyone and an invitee removes only
                // themselves; both then reload the list.
                if (isHost)
                {
                    SetStatusText("Closing hosted room...");
                    await CloseRoom(roomModel.Room.Id);
                }
                else
                {
                    SetStatusText("Declining invite...");
                    await DeclineInvite(roomModel.Room.Id);
                }
                await UpdateRoomsList(token);
            }

            return false;
        }

        void CloseAllRooms()
        {
            _closeRoomsStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Asks for confirmation, then fetches the hosted rooms from the server, not from
        /// _hostedRooms, and closes them all concurrently; a null result only shows a failure
        /// message.
        /// </summary>
        async Task CloseAllRoomsAsync(CancellationToken token)
        {
            var action = await _popupController.ShowPopupOneButton("Close all created rooms", "This action will close all currently hosted rooms\n", "Close all", token);
            if (action == EntryPointPopupBase.SelectedActions.OK)
            {
                SetStatusText("Closing all rooms...");
                var hostedRooms = await _portalHelper.GetAllHostedRooms();
                if (hostedRooms != null)
                {
                    // If any close task faults, awaiting WhenAll throws and the list reload and
                    // status clear are skipped.
                    await Task.WhenAll(hostedRooms.Select(room => CloseRoom(room.Id)).ToArray());
                    await UpdateRoomsList(token);
                    SetStatusText();
                }
                else
                {
                    SetStatusText("Failed to close rooms...");
                }
            }
        }

        async Task CloseRoom(string roomId)
        {
            await _portalHelper.DeleteMultiplayerRoom(roomId);
        }

        void ClearAllInvites()
        {
            _closeInvitesStream.OnNext(Unit.Default);
        }

        async Task ClearAllInvitesAsync(CancellationToken token)
        {
            var action = await _popupController.ShowPopupOneButton("Clear all invites", "This action will clear all invites\n", "Clear all", token);
            if (action == EntryPointPopupBase.SelectedActions.OK)
            {
                SetStatusText("Clearing all invites...");
                var rooms = await _portalHelper.GetAllRooms();
                if (rooms != null)
                {
                    // Invites are found the same way as in UpdateRoomsList: rooms listing the
                    // user, minus rooms the user created.
                    var roomsWithInvite = rooms.items.Where(room => room.Users.Contains(ApiHelper.UserId));
                    var roomsOwned = roomsWithInvite.Where(room => room.CreatorId.Equals(ApiHelper.UserId));
                    var roomsToClear = roomsWithInvite.Except(roomsOwned);

                    await Task.WhenAll(roomsToClear.Select(room => DeclineInvite(room.Id)).ToArray());
                    await UpdateRoomsList(token);
                    SetStatusText();
                }
                else
                {
                    SetStatusText("Failed to clear invites...");
                }
            }
        }

        async Task DeclineInvite(string roomId)
        {
            await _portalHelper.RemoveSelfFromRoom(roomId, ApiHelper.UserId);
        }

        /// <summary>
        /// Reloads rooms from the server, compares them with the local sets by room id, and marks
        /// the views dirty when anything was added or removed.
        /// </summary>
        async Task UpdateRoomsList(CancellationToken token)
        {
            // The status is set before the guard, so a skipped call still shows the loading text
            // until the running call clears it.
            SetStatusText("Loading room list...");

            // If active update call, then don't call another until
            // the active one is done. This prevents update collisions
            // when the process is looping every few seconds
            if (_updatingInvites)
            {
                return;
            }
            _updatingInvites = true;

            // Get all rooms (that have not been responded to)
            var allRooms = await _portalHelper.GetAllRooms();
            // These notifications are later passed to AddRoomToList to find each invited room's
            // time.
            var invitedRooms = await _portalHelper.PollInvitedRooms();
            
            if (allRooms == null || invitedRooms == null)
            {
                SetStatusText("Failed to reach server", true);
                _updatingInvites = false;
                // Don't leave any out-of-date rooms listed if there was no communication
                // Have to clear them away because of update throttle from not updating when
                // there is an active update
                _hostedRooms.Clear();
                _invitedRooms.Clear();
                _invitesDirty = true;
                return;
            }

            // Get all read invited rooms to clear the notifications
            var readInvitedRooms = await _portalHelper.PollInvitedRooms(false);
            
            // Clear the notifications
            if (readInvitedRooms != null && readInvitedRooms.Count > 0)
            {
                // Every read notification is marked by its id, and all of them run concurrently.
                var clearNotificationTask = readInvitedRooms.Select(invite => _portalHelper.PollNotificationRead(invite.id)).ToArray();
                await Task.WhenAll(clearNotificationTask.ToArray());
            }

            // Create lists for hosted and invited rooms
            var roomsWithInvite = allRooms.items.Where(room => room.Users.Contains(ApiHelper.UserId));
            var roomsOwned = roomsWithInvite.Where(room => room.CreatorId.Equals(ApiHelper.UserId));
            var roomsToBeAdded = roomsWithInvite.Except(roomsOwned);

            // Every known id starts as a removal candidate, and each server room crosses its id
            // off or, if unknown, becomes an addition. Example: known {A,B} and server-owned {B,C}
            // remove A, add C, and leave B's model unchanged.
            var hostedRoomsToRemove = new HashSet<string>(_hostedRooms.Keys);
            var invitedRoomsToRemove = new HashSet<string>(_invitedRooms.Keys);
            var hostedRoomsToAdd = new List<PortalHelper.ApiRoom>();
            var invitedRoomsToAdd = new List<PortalHelper.ApiRoom>();
            foreach (var roomData in roomsOwned)
            {
                if(hostedRoomsToRemove.Contains(roomData.Id))
                {
                    hostedRoomsToRemove.Remove(roomData.Id);
                } else {
                    hostedRoomsToAdd.Add(roomData);
                }
            }
            foreach (var roomData in roomsToBeAdded)
            {
                if(invitedRoomsToRemove.Contains(roomData.Id))
                {
                    invitedRoomsToRemove.Remove(roomData.Id);
                } else {
                    invitedRoomsToAdd.Add(roomData);
                }
            }

            foreach(var hostedRoomKey in hostedRoomsToRemove)
            {
                // The entry leaves the dictionary before its rows are removed and the model is
                // disposed.
                var roomModel = _hostedRooms.GetValueAndRemove(hostedRoomKey);
                OnHostedRoomRemoved(roomModel);
                _invitesDirty = true;
            }
            foreach(var inviteRoomKey in invitedRoomsToRemove)
            {
                var roomModel = _invitedRooms.GetValueAndRemove(inviteRoomKey);
                OnInvitedRoomRemoved(roomModel);
                _invitesDirty = true;
            }

            foreach (var room in hostedRoomsToAdd)
            {
                // The notification list supplies the invite time; the result is true because the
                // ids in the add lists are not yet in the dictionary.
                if (AddRoomToList(room, invitedRooms, _hostedRooms))
                {
                    _invitesDirty = true;
                }
            }
            foreach (var room in invitedRoomsToAdd)
            {
                if (AddRoomToList(room, invitedRooms, _invitedRooms))
                {
                    _invitesDirty = true;
                }
            }

            // Cleared only here and on the failure path above.
            _updatingInvites = false;
            SetStatusText();
        }

        /// <summary>
        /// Creates or updates the model for a room and returns true only when a new model was
        /// created. The creator's time is the room's CreationDate converted to UTC; an invitee's
        /// time comes from the first RoomInvite notification whose subject is this room.
        /// </summary>
        bool AddRoomToList(PortalHelper.ApiRoom room, List<PortalHelper.Notification> notifications, Dictionary<string, RoomModel> roomModels)
        {
            DateTime? roomTime = default(DateTime?);

            // Make sure the creator gets room time
            if (ApiHelper.UserId == room.CreatorId)
            {
                roomTime = room.CreationDate.ToUniversalTime();
            }
            else // Find the invite time for the user
            {
                foreach (var notification in notifications)
                {
                    if (notification.type == PortalHelper.NotificationValue.RoomInvite
                        && notification.subjectId == room.Id)
                    {
                        roomTime = ExtractTimeUTC(notification.creationDate);
                        break;
                    }
                }
            }

            RoomModel roomModel = null;
            bool isAdded = false;
            if (!roomModels.TryGetValue(room.Id, out roomModel))
            {
                isAdded = true;
                roomModel = new RoomModel();
                // Clicks are forwarded to SelectInvite; the subscription is attached to the model
                // with AddTo.
                roomModel.RoomClickedStream.Subscribe(SelectInvite).AddTo(roomModel);
                roomModels.Add(room.Id, roomModel);
            }
            
            roomModel.UpdateRoom(room, roomTime);
            return isAdded;
        }

        /// <summary>
        /// The default empty message clears the status line; each call is sent as one
        /// FrontendStatusMessageSignal on the signal bus.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError));
        }

        static DateTime? ExtractTimeUTC(string time)
        {
            DateTime? result = default(DateTime?);
            // AssumeUniversal treats a string without an offset as UTC, but the parse returns it
            // as local time; marking it Local and calling ToUniversalTime brings it back to UTC.
            // Example: "12:00" on a machine at UTC+2 parses as 14:00 local and ends as 12:00 UTC.
            if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                result = DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime();
            }

            // An unparseable string gives null, so that room shows empty time labels and sorts
            // first.
            return result;
        }

        /// <summary>
        /// Splits a span into a whole-unit major label and the next unit as the minor label.
        /// Example: 1 day 3 h gives "1d" and "3h"; 2 h 5 m gives "2h" and "5m"; 45 s gives "45s"
        /// and an empty minor; under one second or negative gives two empty strings.
        /// </summary>
        static void IndexedTime(TimeSpan timeSpan, out string minor, out string major)
        {
            minor = "";
            major = "";
            // Format display time with two values, major (days, hours) & minor (hours, minutes)
            if (Mathf.FloorToInt((float)timeSpan.TotalDays) > 0)
            {
                major = Mathf.FloorToInt((float)timeSpan.TotalDays).ToString() + "d";
                minor = timeSpan.Hours.ToString() + "h";
            }
            else if (Mathf.FloorToInt((float)timeSpan.TotalHours) > 0)
            {
                major = Mathf.FloorToInt((float)timeSpan.TotalHours).ToString() + "h";
                minor = timeSpan.Minutes.ToString() + "m";
            }
            else if (Mathf.FloorToInt((float)timeSpan.TotalMinutes) > 0)
            {
                major = Mathf.FloorToInt((float)timeSpan.TotalMinutes).ToString() + "m";
                minor = timeSpan.Seconds.ToString() + "s";
            }
            else if (Mathf.FloorToInt((float)timeSpan.TotalSeconds) > 0)
            {
                major = Mathf.FloorToInt((float)timeSpan.TotalSeconds).ToString() + "s";
            }
        }
    }
}
