/*
 * Keeps the multiplayer rooms that the signed-in user hosts or is invited to, fetched from the
 * portal, and lets the user enter, close or decline them. UpdateRoomsList compares the server's
 * room list with two id-keyed caches of RoomModel and raises a dirty flag. LateTick then rebuilds
 * the rows of every registered InvitesView from sorted copies of those caches, and a loop
 * refreshes the elapsed-time labels once per pass. StartInvite shows the views, waits for the
 * first row click relayed through RoomModel.RoomClickedStream, and hands that room to
 * TryEnterRoom. TryEnterRoom checks the license, project access, version and local files before it
 * launches. Initialize must run before the close-all and clear-all buttons do anything, because
 * their subjects only gain subscribers there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniRx;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using ModestTree.Common;
using ModestTree.Frontend;
using UnityEngine;
using static ModestTree.Frontend.LanguageEntry;
using static ModestTree.LinqExtensions;
using static ModestTree.MiscExtensions;
using static ModestTree.Util.LanguageHelper;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Zenject calls Initialize once and LateTick every frame after the normal ticks. Subscriptions
    /// added with AddTo(this) are released by the base Dispose.
    /// </summary>
    public class InvitesController : DisposableCollectorBase,
      IInitializable,
      ILateTickable
    {
        // Results from Room List
        private readonly Dictionary<string, RoomModel> _hostedRooms = new Dictionary<string, RoomModel>();
        /// <summary>
        /// Holds rooms the user is in but did not create, keyed by room id; the cache above holds
        /// the rooms the user created. Only UpdateRoomsList changes either cache, while LateTick
        /// and the timer loop read them.
        /// </summary>
        private readonly Dictionary<string, RoomModel> _invitedRooms = new Dictionary<string, RoomModel>();

        /// <summary>
        /// Carries the room whose row was clicked. StartInvite takes only the first value that
        /// arrives while it waits, so a click made while nothing is waiting reaches no subscriber.
        /// </summary>
        private readonly Subject<RoomModel> _selectRoomStream = new Subject<RoomModel>();
        /// <summary>
        /// A button press becomes a value on one of these subjects, so the confirmation popup and
        /// the server calls run through the AsyncProcessor subscriptions set up in Initialize.
        /// </summary>
        private readonly Subject _closeInvitesStream = new Subject();
        private readonly Subject _closeRoomsStream = new Subject();

        /// <summary>
        /// Lists every InvitesView passed to RegisterView and not yet unregistered. Each LateTick
        /// rebuild, each show and hide, and each row removal loops over all of them.
        /// </summary>
        private readonly List<InvitesView> _activeViews = new List<InvitesView>();

        private readonly UserNotificationController _userNotificationController;
        private readonly ProjectDownloadController _projectDownloadController;
        private readonly ProductVersionController _productVersionController;
        private readonly FileManifestCache _fileManifestCache;
        private readonly LaunchController _launchController;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly PopupController _popupController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ProjectsHelper _projectsHelper;
        private readonly LicenseHelper _licenseHelper;
        private readonly PortalHelper _portalHelper;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Its token is read at the moment a close-all or clear-all press arrives, and Dispose
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _invitePollCancelationTokenSource;

        /// <summary>
        /// Stops the UpdateAllRoomTimes loop that Initialize starts.
        /// </summary>
        private CancellationTokenSource _updateRoomTimesTokenSource;

        /// <summary>
        /// True from the start to the end of UpdateRoomsList. A second call in that window returns
        /// at once, and LateTick will not rebuild rows while it is set.
        /// </summary>
        private bool _updatingInvites;
        /// <summary>
        /// Set whenever a cache gains or loses a room or is cleared. LateTick consumes it once and
        /// rebuilds every view.
        /// </summary>
        private bool _invitesDirty;

        public InvitesController(
          UserNotificationController userNotificationController,
          ProjectDownloadController projectDownloadController,
          ProductVersionController productVersionController,
          FileManifestCache fileManifestCache,
          LaunchController launchController,
          ICommonPopupHandler popupHandler,
          PopupController popupController,
          AsyncProcessor asyncProcessor,
          ProjectsHelper projectsHelper,
          LicenseHelper licenseHelper,
          PortalHelper portalHelper,
          ProductSceneSettings sceneSettings,
          SignalBus signalBus)
        {
            _userNotificationController = userNotificationController;
            _projectDownloadController = projectDownloadController;
            _productVersionController = productVersionController;
            _fileManifestCache = fileManifestCache;
            _launchController = launchController;
            _popupHandler = popupHandler;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectsHelper = projectsHelper;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _sceneSettings = sceneSettings;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Both token sources are created before the timer loop and the subscriptions that read
            // them. The timer loop starts at once and runs until Dispose cancels it.
            _invitePollCancelationTokenSource = new CancellationTokenSource();
            _updateRoomTimesTokenSource = new CancellationTokenSource();

            _asyncProcessor.Process(UpdateAllRoomTimes(_updateRoomTimesTokenSource.Token));

            // The token is read when the press arrives, so an operation started after Dispose gets
            // a token that is already cancelled.
            _closeRoomsStream.Subscribe(() => _asyncProcessor.Process(CloseAllRoomsAsync(_invitePollCancelationTokenSource.Token))).AddTo(this);
            _closeInvitesStream.Subscribe(() => _asyncProcessor.Process(ClearAllInvitesAsync(_invitePollCancelationTokenSource.Token))).AddTo(this);
        }

        public override void Dispose()
        {
            // The null-conditional calls let Dispose run even if Initialize never did.
            _invitePollCancelationTokenSource?.Cancel();
            _updateRoomTimesTokenSource?.Cancel();

            base.Dispose();
        }

        public void LateTick()
        {
            // Rows are rebuilt only after a refresh has finished, so a partly applied comparison
            // is never shown. The flag is cleared first, so a refresh that finishes later sets it
            // again for the next frame.
            if (_invitesDirty && !_updatingInvites)
            {
                _invitesDirty = false;

                var hostedCount = _hostedRooms.Count;
                var hostedList = _hostedRooms.Values.ToList();
                // The views show sorted copies instead of the dictionaries' unordered values.
                // CompareByInitializationTime puts rooms with no time first and the rest newest
                // first, so rooms opened 5 and 30 minutes ago appear in that order.
                hostedList.Sort(RoomModel.CompareByInitializationTime);

                var invitedCount = _invitedRooms.Count;
                var invitedList = _invitedRooms.Values.ToList();
                invitedList.Sort(RoomModel.CompareByInitializationTime);

                foreach (var view in _activeViews)
                {
                    // Each view is emptied and refilled with every room. Each new row model is
                    // reported to its room, so the room can bind to that row once a visual is
                    // attached.
                    view.Panel.HostedRoomsList.ClearRows();
                    view.Panel.InvitedRoomsList.ClearRows();

                    foreach (var room in hostedList)
                    {
                        var rowModel = view.Panel.HostedRoomsList.AddRow(room);
                        room.OnRowModelAdded(view, rowModel);
                    }

                    foreach (var room in invitedList)
                    {
                        var rowModel = view.Panel.InvitedRoomsList.AddRow(room);
                        room.OnRowModelAdded(view, rowModel);
                    }

                    // With a count of 0 the placeholder text is shown instead of the bulk-action
                    // button, and with any rooms the button is shown instead. The counts come from
                    // the caches, so they match the rows just added.
                    view.Panel.NoHostedRoomsText.gameObject.SetActive(hostedCount == 0);
                    view.Panel.CloseAllRoomsButton.gameObject.SetActive(hostedCount > 0);
                    view.Panel.NoInvitesText.gameObject.SetActive(invitedCount == 0);
                    view.Panel.ClearAllInvitesButton.gameObject.SetActive(invitedCount > 0);
                }
            }
        }

        /// <summary>
        /// AddTo(view) ties the button subscriptions to the view's lifetime, but the view leaves
        /// _activeViews only through UnregisterView. A newly registered view gets rows only at the
        /// next dirty LateTick.
        /// </summary>
        public void RegisterView(InvitesView view)
        {
            _activeViews.Add(view);

            view.Panel.ClearAllInvitesButton.Events.ControlPress.Subscribe(_ => ClearAllInvites()).AddTo(view);
            view.Panel.CloseAllRoomsButton.Events.ControlPress.Subscribe(_ => CloseAllRooms()).AddTo(view);
        }

        public void UnregisterView(InvitesView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Returns true only when TryEnterRoom launches multiplayer. A refusal or any failed check
        /// gives false, and the finally block hides the views however the awaited steps end.
        /// </summary>
        public async Task<bool> StartInvite(CancellationToken token)
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }

            try
            {
                // The screen lists the rooms the user hosts or is invited to as it opens.
                await UpdateRoomsList(token);
                RoomModel invite = await _selectRoomStream.Take(1).ToTask(token);

                // A room that is picked just as the token is cancelled is ignored instead of
                // entered.
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                return await TryEnterRoom(invite, token);
            }
            finally
            {
                foreach (var view in _activeViews)
                {
                    view.Hide();
                }
            }
        }

        /// <summary>
        /// Runs from Initialize until its token is cancelled. Each pass refreshes the time labels
        /// of every cached room from copies of the cache values, then waits Awaiters.Seconds(1)
        /// before the next pass.
        /// </summary>
        private async Task UpdateAllRoomTimes(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var hostedList = _hostedRooms.Values.ToList();

                for (int i = 0; i < hostedList.Count; i++)
                {
                    hostedList[i].UpdateDisplayTime();
                }

                var invitedList = _invitedRooms.Values.ToList();

                for (int i = 0; i < invitedList.Count; i++)
                {
                    invitedList[i].UpdateDisplayTime();
                }

                await Awaiters.Seconds(1);
            }
        }

        /// <summary>
        /// Called only after the model has been taken out of _hostedRooms. Its row is removed from
        /// each view, its per-view subscriptions are flushed, and the model is disposed, so it must
        /// not be reused.
        /// </summary>
        private void OnHostedRoomRemoved(RoomModel model)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.HostedRoomsList.RemoveRow(model);
                model.OnRowModelRemoved(view);
            }

            model.Dispose();
        }

        /// <summary>
        /// Does the same teardown as OnHostedRoomRemoved, for the invited list.
        /// </summary>
        private void OnInvitedRoomRemoved(RoomModel model)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.InvitedRoomsList.RemoveRow(model);
                model.OnRowModelRemoved(view);
            }

            model.Dispose();
        }

        /// <summary>
        /// Subscribed to each RoomModel's click stream in AddRoomToList, which gathers every row
        /// click into the one stream that StartInvite waits on.
        /// </summary>
        private void SelectInvite(RoomModel roomData)
        {
            _selectRoomStream.OnNext(roomData);
        }

        /// <summary>
        /// The steps run in a fixed order, and each failure returns false after a toast. First a
        /// license grant if one is required, then the server access check, then a local project
        /// lookup with one refresh, then the join-or-cancel popup. Only a Join that passes the
        /// version check, any needed download and the manifest check reaches TryLaunchMultiplayer,
        /// and that call's result is returned.
        /// </summary>
        private async Task<bool> TryEnterRoom(RoomModel roomModel, CancellationToken token)
        {
            // The user is the host when they created the room. This decides whether a cancelled
            // popup closes the room or leaves it.
            var isHost = roomModel.Room.CreatorId == ApiHelper.UserId;
            if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
            {
                var grantResult = await _licenseHelper.TryGrant(ApiHelper.ApiUrl, ApiHelper.UserId, ApiHelper.AccessToken, roomModel.Room.ProjectId, false);

                if (grantResult.Successful)
                {
                    Log.Info("Successfully granted license.");
                }
                else
                {
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: grantResult.Message, toastType: DorriZa.ToastHandler.Types.Error));
                    Log.Error($"Failed to get a grant for the license. {grantResult.Message}");
                    return false;
                }
            }

            // A null result means the server did not resolve the project for this user, so the
            // local cache is not consulted.
            var findProjectResult = await _portalHelper.ParseProjectId(roomModel.Room.ProjectId);

            if (findProjectResult == null)
            {
                _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: "User does not have access to the project. Has the project been deleted from the server?", toastType: DorriZa.ToastHandler.Types.Error));
                Log.Error($"User does not have access to the project with ID '{roomModel.Room.ProjectId}'");
                return false;
            }

            // A miss in the local project cache triggers one online refresh before giving up, so a
            // project added since the last refresh can still be found.
            var project = _projectsHelper.GetProjectById(roomModel.Room.ProjectId);

            if (project == null)
            {
                await _projectsHelper.RefreshOnlineProjects(token);

                project = _projectsHelper.GetProjectById(roomModel.Room.ProjectId);

                if (project == null)
                {
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: "User does not have access to the project. Has the project been deleted from the server?", toastType: DorriZa.ToastHandler.Types.Error));
                    Log.Error($"User does not have access to the project with ID '{roomModel.Room.ProjectId}'");
                    return false;
                }
            }

            // Any popup result other than Join or Cancel falls through to the final false and
            // leaves the room as it is.
            var popupResult = await _popupController.ShowMultiplayerPopup(roomModel.Room.CreatorId, roomModel.Room.ProjectName, GenerateMultiplayerLanguages(project), isHost);

            if (popupResult == EntryPointPopupBase.SelectedActions.Join)
            {
                var result = await _productVersionController.StartProductVersion(ApiHelper.ApiUrl, false, token);

                // An incompatible version is accepted only when the version controller reports
                // that it will update; otherwise the join stops here.
                if (!result.IsCompatibleVersion && !result.WillUpdate)
                {
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: "Update Xplorer to launch multiplayer", toastType: DorriZa.ToastHandler.Types.Error));
                    return false;
                }

                // A download is needed when the project has no valid local folder or is out of
                // sync. If it fails, the toast's wording depends on whether a local copy already
                // exists.
                if (!project.HasValidLocalPath || !project.IsSynced)
                {
                    var downloadResult =
                      await _projectDownloadController.StartProjectDownloadWithConfirmation(
                        project, true, false, token);

                    if (downloadResult.Status != ProjectDownloadController.DownloadStatuses.Succeeded)
                    {
                        if (project.HasValidLocalPath)
                        {
                            _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: "Project needs to be updated before joining the room", toastType: DorriZa.ToastHandler.Types.Error));
                        }
                        else
                        {
                            _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Launch Multiplayer", body: "Missing the room's project", toastType: DorriZa.ToastHandler.Types.Error));
                        }
                        return false;
                    }
                }

                // With an invalid manifest the method falls through to the final false.
                if (project.IsManifestValid)
                {
                    return await _launchController.TryLaunchMultiplayer(project, roomModel.Room.Id, token);
                }
            }
            else if (popupResult == EntryPointPopupBase.SelectedActions.Cancel)
            {
                // Cancel removes the room from the user's list on the server, deleting it when the
                // user hosts it and leaving it when the user was invited. The caches are then
                // refreshed, so the row goes away at the next dirty LateTick.
                if (isHost)
                {
                    await CloseRoom(roomModel.Room.Id);
                }
                else
                {
                    await DeclineInvite(roomModel.Room.Id);
                }
                await UpdateRoomsList(token);
            }

            return false;
        }

        private void CloseAllRooms()
        {
            _closeRoomsStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Choice index 0 is the first button, "Close all". Every hosted room the server returns is
        /// deleted in parallel, and the list is refreshed before the success toast. A null room
        /// list takes the failure toast.
        /// </summary>
        private async Task CloseAllRoomsAsync(CancellationToken token)
        {
            if (await _popupHandler.GetChoiceAsync("Close All Created Rooms", "This action will close all currently hosted rooms", token, "Close all", "Cancel") == 0)
            {
                var hostedRooms = await _portalHelper.GetAllHostedRooms();

                if (hostedRooms != null)
                {
                    await Task.WhenAll(hostedRooms.Select(room => CloseRoom(room.Id)).ToArray());

                    await UpdateRoomsList(token);
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Closed All Rooms", body: "Successfully closed all hosted rooms"));
                }
                else
                {
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Close All Rooms", body: "An error occured trying to close all rooms. Please try again.", toastType: DorriZa.ToastHandler.Types.Error));
                }
            }
        }

        private async Task CloseRoom(string roomId)
        {
            await _portalHelper.DeleteMultiplayerRoom(roomId);
        }

        private void ClearAllInvites()
        {
            _closeInvitesStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Works like CloseAllRoomsAsync, but removes the user from every room they joined and did
        /// not create, and leaves hosted rooms untouched.
        /// </summary>
        private async Task ClearAllInvitesAsync(CancellationToken token)
        {
            if (await _popupHandler.GetChoiceAsync("Clear All Invites", "This action will clear all invites", token, "Clear all", "Cancel") == 0)
            {
                var rooms = await _portalHelper.GetAllRooms();

                if (rooms != null)
                {
                    // A room counts as joined when its Users list holds the user id. Rooms the
                    // user created are hosted, and the rest are the invites declined below.
                    var participatingRooms = rooms.items.Where(room => room.Users.Contains(ApiHelper.UserId));
                    var hostedRooms = participatingRooms.Where(room => room.CreatorId.Equals(ApiHelper.UserId));
                    var invitedRooms = participatingRooms.Except(hostedRooms);

                    await Task.WhenAll(invitedRooms.Select(room => DeclineInvite(room.Id)).ToArray());

                    await UpdateRoomsList(token);
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Cleared All Invites", body: "Successfully cleared all invites"));
                }
                else
                {
                    _signalBus.Fire(new FrontendToastMessageSignal(header: "Failed to Clear All Invites", body: "An error occured trying to clear all invites. Please try again.", toastType: DorriZa.ToastHandler.Types.Error));
                }
            }
        }

        private async Task DeclineInvite(string roomId)
        {
            await _portalHelper.RemoveSelfFromRoom(roomId, ApiHelper.UserId);
        }

        /// <summary>
        /// Brings both caches in line with the server. Ids still present are kept, ids gone from
        /// the server are removed and their models disposed, and rooms not yet cached become new
        /// models. For example, cached hosted ids {A, B} and server hosted rooms {B, C} keep B,
        /// remove A, add C and set the dirty flag.
        /// </summary>
        private async Task UpdateRoomsList(CancellationToken token)
        {
            if (_updatingInvites)
            {
                return;
            }

            _updatingInvites = true;

            var rooms = await _portalHelper.GetAllRooms();

            // When the fetch fails, both caches are emptied and the dirty flag makes LateTick show
            // empty lists. The next successful refresh then adds every room back as new.
            if (rooms == null)
            {
                _signalBus.Fire(new FrontendToastMessageSignal(header: "Network Error", body: "Failed to reach server", toastType: DorriZa.ToastHandler.Types.Error));

                // Server is unreachable.  Clear rooms so they will be updated when server is back
                _updatingInvites = false;

                _hostedRooms.Clear();
                _invitedRooms.Clear();
                _invitesDirty = true;

                return;
            }

            // Unread notifications of type 2 are marked read on the server, all in parallel,
            // before the comparison. The local notification list is not changed here.
            var inviteNotifications = _userNotificationController.UserNotifications.Where(pair => pair.Value.type == 2 && !pair.Value.read).Select(pair => pair.Value).ToList();

            // Mark invite notifications as read
            if (inviteNotifications != null && inviteNotifications.Count > 0)
            {
                await Task.WhenAll(inviteNotifications.Select(invite => _portalHelper.MarkNotificationRead(invite.id)).ToArray());
            }

            // A room counts only if the user's id is in its Users list. A room is hosted when the
            // user created it, and every other such room is treated as an invite.
            var userRooms = rooms.items.Where(room => room.Users.Contains(ApiHelper.UserId));
            var hostedRooms = userRooms.Where(room => room.CreatorId.Equals(ApiHelper.UserId));

            var invitedRooms = userRooms.Except(hostedRooms);

            // These are copies of the cached ids. Each id seen on the server is struck from its
            // copy, so any id left afterwards is a room that has disappeared.
            var oldHostedRoomIds = _hostedRooms.Keys.ToHashSet();
            var oldInviteRoomsIds = _invitedRooms.Keys.ToHashSet();

            var newHostedRooms = new List<PortalHelper.ApiRoom>();
            var newInvitedRooms = new List<PortalHelper.ApiRoom>();

            foreach (var newRoom in hostedRooms)
            {
                if (oldHostedRoomIds.Contains(newRoom.Id))
                {
                    oldHostedRoomIds.Remove(newRoom.Id);
                    continue;
                }

                newHostedRooms.Add(newRoom);
            }

            foreach (var newRoom in invitedRooms)
            {
                if (oldInviteRoomsIds.Contains(newRoom.Id))
                {
                    oldInviteRoomsIds.Remove(newRoom.Id);
                    continue;
                }

                newInvitedRooms.Add(newRoom);
            }


            // A room that moved between hosted and invited is torn down in one cache here and
            // created fresh in the other below.
            foreach (var oldRoomId in oldHostedRoomIds)
            {
                var oldRoom = _hostedRooms.GetValueAndRemove(oldRoomId);
                OnHostedRoomRemoved(oldRoom);
                _invitesDirty = true;
            }

            foreach (var oldRoomId in oldInviteRoomsIds)
            {
                var oldRoom = _invitedRooms.GetValueAndRemove(oldRoomId);
                OnInvitedRoomRemoved(oldRoom);
                _invitesDirty = true;
            }

            foreach (var newRoom in newHostedRooms)
            {
                if (AddRoomToList(newRoom, _hostedRooms))
                {
                    _invitesDirty = true;
                }
            }

            foreach (var newRoom in newInvitedRooms)
            {
                if (AddRoomToList(newRoom, _invitedRooms))
                {
                    _invitesDirty = true;
                }
            }

            // Cleared only when the refresh succeeds; the failure branch above clears it itself
            // before returning.
            _updatingInvites = false;
        }

        /// <summary>
        /// Returns true only when a new RoomModel is created for the room id; an existing model
        /// just gets the fresh room data and time. For a room the user created, the time is its
        /// creation date in UTC. Otherwise it is the creation date of the first type-2 notification
        /// whose subject is this room. With no match it stays null, and the room sorts first.
        /// </summary>
        private bool AddRoomToList(
          PortalHelper.ApiRoom room,
          Dictionary<string, RoomModel> roomModels)
        {
            DateTime? initializationTime = null;

            if (ApiHelper.UserId == room.CreatorId)
            {
                initializationTime = room.CreationDate.ToUniversalTime();
            }
            else
            {
                foreach (var invite in _userNotificationController.UserNotifications)
                {
                    var notificationModel = invite.Value;
                    if (notificationModel.type == 2 && notificationModel.subjectId == room.Id)
                    {
                        initializationTime = ExtractTimeUTC(notificationModel.creationDate);

                        break;
                    }
                }
            }

            RoomModel invitationModel = null;
            var isNew = false;
            if (!roomModels.TryGetValue(room.Id, out invitationModel))
            {
                isNew = true;
                invitationModel = new RoomModel();
                // The click subscription lives as long as the model, so disposing the model stops
                // its clicks reaching StartInvite.
                invitationModel.RoomClickedStream.Subscribe(SelectInvite).AddTo(invitationModel);
                roomModels.Add(room.Id, invitationModel);
            }

            invitationModel.UpdateRoom(room, initializationTime);

            return isNew;
        }

        /// <summary>
        /// Offers only languages whose content is downloaded in the project's local folder. Common
        /// languages get Full support, the project's other languages get CloudOnly, and a null list
        /// counts as empty. For example, common {en}, all {en, fr, de} and downloaded {en, fr} give
        /// en as Full and fr as CloudOnly, and de is dropped.
        /// </summary>
        private List<LanguageEntry> GenerateMultiplayerLanguages(ProjectsHelper.ProjectModel project)
        {
            var downloadedLanguages = _fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(project.LocalPath).ToHashSet();

            var projectCommonlanguages = project.CommonLanguages ?? Enumerable.Empty<string>();
            var commonlanguageEntries = GetLanguageInfoFromNames(projectCommonlanguages)
              .Where(language => downloadedLanguages.Contains(language.Name))
              .Select(language => new LanguageEntry { Name = language.Name, DisplayName = language.DisplayName, SupportLevel = LanguageEntry.LanguageSupportLevel.Full });

            var allLanguages = project.AllLanguages ?? Enumerable.Empty<string>();
            var alllanguageEntries = GetLanguageInfoFromNames(allLanguages.Except(projectCommonlanguages))
              .Where(language => downloadedLanguages.Contains(language.Name))
              .Select(language => new LanguageEntry { Name = language.Name, DisplayName = language.DisplayName, SupportLevel = LanguageEntry.LanguageSupportLevel.CloudOnly });

            // Entries are grouped by whether they match the user's preferred language, then
            // ordered by display name within each group.
            return commonlanguageEntries.Concat(alllanguageEntries).OrderBy(x => x.Name == _sceneSettings.LanguageInfo.UserPreferredLanguage).ThenBy(x => x.DisplayName).ToList();
        }

        /// <summary>
        /// Parses with the invariant culture and treats a string with no offset as UTC. TryParse
        /// then returns local time, which is converted back to UTC. A string that cannot be parsed
        /// gives null.
        /// </summary>
        private static DateTime? ExtractTimeUTC(string time)
        {
            DateTime? value = null;

            if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dateTime))
            {
                value = DateTime.SpecifyKind(dateTime, DateTimeKind.Local).ToUniversalTime();
            }

            return value;
        }

        /// <summary>
        /// Splits an elapsed span into the largest whole unit (major) and the next unit's remainder
        /// (minor). For example, 1 day 3 hours 20 minutes gives "1d" and "3h", and 2 hours 5
        /// minutes gives "2h" and "5m". 45 seconds gives "45s" with an empty minor, and a span
        /// under one second or a negative span leaves both empty.
        /// </summary>
        private static void IndexedTime(TimeSpan timeSpan, out string minor, out string major)
        {
            minor = "";
            major = "";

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

        /// <summary>
        /// Holds one server room and its start time, and binds the room to its row visual in each
        /// InvitesView that lists it. _roomDisposables keeps each view's attach and detach
        /// subscriptions so they can be flushed when the row goes away. _roomViews holds only the
        /// rows whose visual is attached right now.
        /// </summary>
        public class RoomModel : DisposableCollectorBase
        {
            public readonly Subject<RoomModel> RoomClickedStream = new Subject<RoomModel>();
            private readonly Dictionary<InvitesView, InvitesRoomView> _roomViews = new Dictionary<InvitesView, InvitesRoomView>();
            private readonly Dictionary<InvitesView, DisposeGroup> _roomDisposables = new Dictionary<InvitesView, DisposeGroup>();

            public ModestTree.Common.PortalHelper.ApiRoom Room => _room;

            private PortalHelper.ApiRoom _room;
            private DateTime? _initializationTime;
            public DateTime? InitializationTime => _initializationTime;

            /// <summary>
            /// Flushes every view's row subscriptions first, then the base releases what was added
            /// to the model itself, such as the click subscription.
            /// </summary>
            public override void Dispose()
            {
                foreach (var disposeGroup in _roomDisposables.Values)
                {
                    disposeGroup.Flush();
                }

                base.Dispose();
            }

            /// <summary>
            /// Stores the new data and retitles the rows already attached. The new start time
            /// appears only at the next UpdateDisplayTime.
            /// </summary>
            public void UpdateRoom(PortalHelper.ApiRoom room, DateTime? initializationTime)
            {
                _room = room;
                _initializationTime = initializationTime;

                foreach (var view in _roomViews.Values)
                {
                    view.Text.SetTextWithEllipsis(_room.ProjectName);
                }
            }

            /// <summary>
            /// With no start time the span stays zero, so IndexedTime leaves both labels empty.
            /// </summary>
            public void UpdateDisplayTime()
            {
                var timeSpan = TimeSpan.Zero;

                if (InitializationTime.HasValue)
                {
                    var currentTime = DateTime.UtcNow;
                    timeSpan = currentTime.Subtract(InitializationTime.Value);
                }

                foreach (var view in _roomViews.Values)
                {
                    IndexedTime(timeSpan, out string minor, out string major);
                    view.MajorTime.Text = major;
                    view.MinorTime.Text = minor;
                }
            }

            /// <summary>
            /// Each view gets one DisposeGroup for the row's subscriptions. Calling this again for
            /// the same view adds to the group it already has.
            /// </summary>
            public void OnRowModelAdded(InvitesView view, IMgListRowModel rowModel)
            {
                if (!_roomDisposables.TryGetValue(view, out var disposeGroup))
                {
                    disposeGroup = new DisposeGroup();
                    _roomDisposables[view] = disposeGroup;
                }

                rowModel.ViewAttachedStream.Subscribe(_ => OnInvitesViewAttached(view, rowModel)).AddTo(disposeGroup);
                rowModel.ViewDetachedStream.Subscribe(_ => OnInvitesViewDetached(view, rowModel)).AddTo(disposeGroup);
            }

            public void OnRowModelRemoved(InvitesView view)
            {
                _roomDisposables.TryGetValueAndRemove(view)?.Flush();
            }

            /// <summary>
            /// Runs when the list gives the row a visual. The view is recorded so later time and
            /// title updates reach it, the click subscription is tied to the row's view
            /// disposables, and the text and colors are set. Dictionary.Add throws if the same view
            /// is added twice, so a detach must come between two attaches.
            /// </summary>
            private void OnInvitesViewAttached(InvitesView view, IMgListRowModel rowModel)
            {
                var roomView = rowModel.View.Root.GetComponent<InvitesRoomView>();

                _roomViews.Add(view, roomView);
                rowModel.Events.ControlPress.Subscribe(_ => OnRoomClicked()).AddTo(rowModel.ViewDisposables);

                UpdateDisplayTime();

                roomView.Text.SetTextWithEllipsis(Room.ProjectName);
                roomView.SubText.Text = Room.CreatorId;

                roomView.Text.Color = roomView.SingleProjectColor;
                roomView.SubText.Color = roomView.SecondaryTextColor;
                roomView.MajorTime.Color = roomView.SingleProjectColor;
                roomView.MinorTime.Color = roomView.SingleProjectColor;
            }

            /// <summary>
            /// Removing the entry stops time and title updates from writing into a visual the list
            /// no longer gives to this row.
            /// </summary>
            private void OnInvitesViewDetached(InvitesView view, IMgListRowModel rowModel)
            {
                _roomViews.Remove(view);
            }

            private void OnRoomClicked()
            {
                RoomClickedStream.OnNext(this);
            }

            /// <summary>
            /// Rooms with no time come first, and two such rooms compare equal. Timed rooms are
            /// ordered newest first because b is compared to a. For example, a at 10:00 and b at
            /// 10:05 gives a positive result, so b comes first.
            /// </summary>
            public static int CompareByInitializationTime(RoomModel a, RoomModel b)
            {
                if (a.InitializationTime == null && b.InitializationTime == null)
                {
                    return 0;
                }

                if (a.InitializationTime == null)
                {
                    return -1;
                }

                if (b.InitializationTime == null)
                {
                    return 1;
                }

                return b.InitializationTime.Value.CompareTo(a.InitializationTime.Value);
            }
        }
    }
}
