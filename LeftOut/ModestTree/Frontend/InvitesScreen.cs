using System;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using ModestTree.Frontend;
using UniRx;
using Zenject;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.I18N;
using ModestTree.Mellevo;
using System.Threading.Tasks;
using ModestTree.Util.Unity;
using System.IO;

namespace ModestTree.Frontend
{
	public class InvitesScreen : DisposableCollectorBase
	{
		private readonly IUiFactory _invitesScreenFactory;
		private readonly PortalHelper _portalHelper;
		private readonly AsyncProcessor _asyncProcessor;
		private readonly EntryPointPopupHelper _entryPointPopupHelper;
		private readonly ProjectDownloadHelper _projectDownloadHelper;
		private readonly TickableManager _tickableManager;
		private readonly SignalBus _signalBus;

		private InvitesScreen.View _view;

		// Responsible for matching online invited rooms to local published projects
		private List<ProjectSelector.RecentProjectItem> _publishedProjects = new List<ProjectSelector.RecentProjectItem>();
		private bool _updatingInvites;
		
		// There are two sides to the object: the part that updates local data, and the part that represents how it's displayed through UI
		private RxDictionary<string, RoomModel> _hostedRooms = new RxDictionary<string, RoomModel>();
		private RxDictionary<string, RoomModel> _invitedRooms = new RxDictionary<string, RoomModel>();

		public List<ProjectSelector.RecentProjectItem> PublishedProjects 
		{
			get { return _publishedProjects; }
			set 
			{
				_publishedProjects = value;
				// Assigning new projects starts a full refresh so that SavedPaths can be matched
				// again. If a refresh is already running, this call only sets the status text and
				// returns.
				_asyncProcessor.Process(UpdateRoomsList(), AsyncBlockModes.AllowCancel, null);
			}
		}

		public readonly Subject<RoomModel> SelectedRoomSubject 
			= new Subject<RoomModel>();
		public readonly Subject ParsedRoomListSubject
			= new Subject();
		public readonly Subject CloseAllRoomsSubject 
			= new Subject();
		public readonly Subject ClearAllInvitesSubject 
			= new Subject();
		

		public InvitesScreen(
			IUiFactory invitesScreenFactory,
			AsyncProcessor asyncProcessor,
			PortalHelper portalHelper,
			EntryPointPopupHelper entryPointPopupHelper,
			ProjectDownloadHelper projectDownloadHelper,
			TickableManager tickableManager,
			SignalBus signalBus)
		{
			_invitesScreenFactory = invitesScreenFactory;
			_asyncProcessor = asyncProcessor;
			_portalHelper = portalHelper;
			_entryPointPopupHelper = entryPointPopupHelper;
			_projectDownloadHelper = projectDownloadHelper;
			_tickableManager = tickableManager;
			_signalBus = signalBus;
		}



		[Inject]
		public void Construct(RectTransform root)
		{
			_view = _invitesScreenFactory.Create(root).CreateView<InvitesScreen.View>();
			_view.Root.RectTransform.FillToParent();

			_view.ClearAllInvitesButton.gameObject.SetActive(false);
			_view.CloseAllRoomsButton.gameObject.SetActive(false);

			_view.HostedRoomsList.ViewAttachedStream
				.Subscribe(row => 
				{
					PopulateRoomRow(row);
				})
				.AddTo(this);
			// Both lists use a fixed row count of seven.
			_view.HostedRoomsList.FixedRowCount = 7;

			_view.InvitedRoomsList.ViewAttachedStream
				.Subscribe(row => 
				{
					PopulateRoomRow(row);
				})
				.AddTo(this);
			_view.InvitedRoomsList.FixedRowCount = 7;

			_view.CloseAllRoomsButton.MouseClickStream
				.Subscribe(CloseAllRooms)
				.AddTo(this);


			_view.ClearAllInvitesButton.MouseClickStream
				.Subscribe(ClearAllInvites)
				.AddTo(this);


			_hostedRooms.AddedKeyStream
				.Subscribe(pair => 
				{
					// Adding a room starts its one-second timer. The matching removal below
					// disposes the model, which cancels that timer.
					_asyncProcessor.Process(pair.Value.RoomTimePolling(), AsyncBlockModes.AllowCancel, null);
				})
				.AddTo(this);
			_invitedRooms.AddedKeyStream
				.Subscribe(pair => 
				{
					_asyncProcessor.Process(pair.Value.RoomTimePolling(), AsyncBlockModes.AllowCancel, null);
				})
				.AddTo(this);
			_hostedRooms.RemovedKeyStream
				.Subscribe(pair => 
				{
					pair.Value.Dispose();
				})
				.AddTo(this);
			_invitedRooms.RemovedKeyStream
				.Subscribe(pair => 
				{
					pair.Value.Dispose();
				})
				.AddTo(this);


			// Sampling on LateTick rebuilds a list at most once per frame. Without it, many room
			// adds in one update would each clear and rebuild every row.
			_hostedRooms.ChangedStream
				.Sample(_tickableManager.LateTickStream)
				.Subscribe(_ => 
				{
					PopulateHostedRoomsList();
				}) 
				.AddTo(this);


			_invitedRooms.ChangedStream
				.Sample(_tickableManager.LateTickStream)
				.Subscribe(_ => 
				{
					PopulateInvitedRoomsList();
				}) 
				.AddTo(this);
		}


		public void Show()
		{
			_view.Root.gameObject.SetActive(true);
		}

		public void Hide()
		{
			_view.Root.gameObject.SetActive(false);
		}

		public override void Dispose()
		{
			// Destroying the root also destroys all the rows below it. The base Dispose then
			// releases the subscriptions added with AddTo(this).
			if (_view != null && _view.Root != null)
			{
				// Just need the top-level scroll-human object
				GameObject.Destroy(_view.Root.gameObject);
			}

			base.Dispose();
		}


		// Resets the number of rooms displayed on screen
		public void ClearRoomsList()
		{
			_hostedRooms.Clear();
			_invitedRooms.Clear();
		}


		// Updates local view of the rooms the player is either invited to, or has created
		// We approach this by considering the main function the CleaningUpCurrentVisualRooms process, as in the building process of the new visual rooms list
		// Although it is a bit more CPU intensive, it keeps the static rooms saved, and avoids rebuilding unnecessarily rooms
		public async Task UpdateRoomsList()
		{
			SetStatusText("Loading room list...");

			if (_updatingInvites)
			{
				// Allow one asynchronous polling process at a time, as it's too many calls at once
				return;
			}

			// This flag is reset on every return path, and also when an awaited call throws.
			_updatingInvites = true;
			try
			{

			// Without a token the lists are emptied. Removing each key disposes its model, which
			// stops that model's one-second polling loop.
			if (String.IsNullOrEmpty(PortalHelper.Token))
			{
				SetStatusText("Log in to view your invites and hosted rooms", true); 
				_updatingInvites = false;
				ClearRoomsList();
				return;
			}

			// Poll to GetAllRooms using the token, as the final collection of rooms may be the same as what is seen through invites
			var data = await _portalHelper.GetAllRooms();

			// Null would imply an API error
			if (data == null)
			{
				SetStatusText("Failed to reach server", true) ;
				_updatingInvites = false;
				ClearRoomsList();
				return;
			}

			ParsedRoomListSubject.OnNext();

			// Sort the server's answers into different categories, from the client's perspective
			IEnumerable<PortalHelper.ApiRoom> rooms = data.items.Where((room) => room.Users.Contains(PortalHelper.UserId));
			IEnumerable<PortalHelper.ApiRoom> CurrentUserRooms = rooms.Where((room) => room.CreatorId.Equals(PortalHelper.UserId));
			IEnumerable<PortalHelper.ApiRoom> InvitesRooms = rooms.Except(CurrentUserRooms);


			// Using .ToHashSet() to be able to take the difference of collections using .Except() in a later step 
			HashSet<string> hostedRoomsSet = _hostedRooms.Keys.ToHashSet();
			HashSet<string> invitedRoomsSet = _invitedRooms.Keys.ToHashSet();

			// Update room lists and figure out which rooms to delete and add
			var roomsAddedToHostedList = new List<PortalHelper.ApiRoom>();
			var roomsAddedToInvitedList = new List<PortalHelper.ApiRoom>();

			foreach (var room in CurrentUserRooms)
			{
				// A room the server returns again is not rebuilt, so its model and running timer
				// survive the refresh. It is fetched again only to update its existing model.
				hostedRoomsSet.Remove(room.Id);
				roomsAddedToHostedList.Add(room);
			}

			foreach (var room in InvitesRooms)
			{
				invitedRoomsSet.Remove(room.Id);
				roomsAddedToInvitedList.Add(room);
			}

			// Removal runs before the adds so that stale rows and their timers are disposed even
			// if a later fetch is slow.
			hostedRoomsSet.ForEach(room => _hostedRooms.Remove(room) );
			invitedRoomsSet.ForEach(room => _invitedRooms.Remove(room) );


			// In addition to having a local model of the rooms, need something to name these rooms with, ideally a paths
			var addTasks = new List<Task>();

			foreach (var room in roomsAddedToHostedList)
			{
				addTasks.Add(AddRoomToList(room, _hostedRooms));
			}
			foreach (var room in roomsAddedToInvitedList)
			{
				addTasks.Add(AddRoomToList(room, _invitedRooms));	
			}

			// Wait for every attempt at fetching projects AND invites to finish
			await Task.WhenAll(addTasks);
			
			_updatingInvites = false;
			SetStatusText(""); 
			}
			finally
			{
				_updatingInvites = false;
			}
		}

		private async Task AddRoomToList(PortalHelper.ApiRoom room, RxDictionary<string, RoomModel> modelDictionnairy)
		{
			// Figuring out the project name and paths associated with that room
			string projectName = null;
			var project = await _portalHelper.PollOnlineProject(room.ProjectId);
			if (project != null) 
				projectName = project.Name;

			var matchingIds =
				(from proj in _publishedProjects
				where proj.OnlineId != null && proj.OnlineId.Equals(room.ProjectId)
				select proj.FullPath).ToArray();


			DateTime? initializationTime = null;
			// Meaning the room is created by the current user
			if (PortalHelper.UserId == room.CreatorId) { initializationTime = room.CreationDate.ToUniversalTime(); }
			// Else, if the room is hosted by a different user
			else
			{
				// invitesResponse will always hold valid data, as that function will try it's best to return something valid, even if it means returning cached data
				// Filter the InvitesResponse to specifically look for the roominvites corresponding to the current room being displayed
				var InvitationToRoom = (await _portalHelper.PollInvitedRooms()).Where((notification) => notification.type == PortalHelper.NotificationValue.RoomInvite && notification.subjectId == room.Id).FirstOrDefault();

				// The room has been found through invites
				if (InvitationToRoom != null) { initializationTime = ExtractTimeUTC(InvitationToRoom.creationDate); }
			}

			// Update (or create) the room that corresponds to the room received from the server
			RoomModel roomData = null;
			// If the room has already been added, need to simply update it and avoid popping new ones on screen
			if (modelDictionnairy.ContainsKey(room.Id))
			{
				roomData = modelDictionnairy[room.Id];
			}
			// Otherwise, simply create a new object
			else
			{
				roomData = new RoomModel(room);
			}
			roomData.Room = room;
			roomData.ProjectName.Value = projectName;
			roomData.SavedPaths.Value = matchingIds;

			roomData.InitializationTime = initializationTime;

			// The key is checked again after the awaits, because another task may have added the
			// same id while this one was waiting. Add happens last so that subscribers see a model
			// that is already filled in.
			if (!modelDictionnairy.ContainsKey(room.Id)) { modelDictionnairy.Add(room.Id, roomData); }
		}



		private void SelectInvite(MgMouseClickArgs args, RoomModel roomData)
		{
			if (args.Button != MouseButtons.Left)
			{
				return;
			}

			SelectedRoomSubject.OnNext(roomData);
		}

		private void CloseAllRooms(MgMouseClickArgs args)
		{
			if (args.Button != MouseButtons.Left)
			{
				return;
			}

			CloseAllRoomsSubject.OnNext();
		}


		private void ClearAllInvites(MgMouseClickArgs args)
		{
			if (args.Button != MouseButtons.Left)
			{
				return;
			}

			ClearAllInvitesSubject.OnNext();
		}

		private void PopulateRoomRow(MgList.RowModel model)
		{
			var roomModel = model.MainTag as RoomModel;
			// MainTag is the RoomModel given to AddRow. The cast would give null for any other
			// tag, and the next line would then throw.
			roomModel.HookupView(model);
		}

		private void PopulateHostedRoomsList()
		{	
			// Every row is rebuilt on each change. Each row's click subscription is tied to that
			// row, so it is removed when the row is cleared.
			_view.HostedRoomsList.ClearRows();

			List<RoomModel> listHostedRooms = _hostedRooms.Values.ToList(); 
			// The order is: rooms with no start time first, then the newest first.
			listHostedRooms.Sort(RoomModel.CompareByInitializationTime);
			foreach (var hostedRoom in listHostedRooms)
			{
				var row = _view.HostedRoomsList.AddRow(hostedRoom);
				
				row.MouseClickStream.Use()
					.Subscribe(args =>
					{
						SelectInvite(args, hostedRoom);
					}
						)
					.AddTo(row);
			}

			_view.NoHostedRoomsText.gameObject.SetActive(
				_view.HostedRoomsList.Rows.Count == 0);

			_view.CloseAllRoomsButton.gameObject.SetActive(
				_view.HostedRoomsList.Rows.Count > 0);
		}


		private void PopulateInvitedRoomsList()
		{
			_view.InvitedRoomsList.ClearRows();

			List<RoomModel> listInvitedRooms = _invitedRooms.Values.ToList(); 
			listInvitedRooms.Sort(RoomModel.CompareByInitializationTime);
			foreach (var invitedRoom in listInvitedRooms)
			{
				var row = _view.InvitedRoomsList.AddRow(invitedRoom);
				
				row.MouseClickStream.Use()
					.Subscribe(args =>
					{
						SelectInvite(args, invitedRoom);
					}
						)
					.AddTo(row);
			}

			_view.NoInvitesText.gameObject.SetActive(
				_view.InvitedRoomsList.Rows.Count == 0);

			_view.ClearAllInvitesButton.gameObject.SetActive(
				_view.InvitedRoomsList.Rows.Count > 0);
		}

		private void SetStatusText(string message = "", bool isError = false)
		{
			_signalBus.Fire(new FrontendStatusMessageSignal(message, isError, false));
		}

		/// <summary>
		/// The invite date is parsed as UTC and stored as a UTC DateTime. SpecifyKind marks it
		/// Local, and ToUniversalTime then converts it by the machine's UTC offset, so with a +2h
		/// offset a 12:00 UTC invite becomes 10:00. A string that fails to parse gives null.
		/// </summary>
		private static DateTime? ExtractTimeUTC(string time) // Only valid if built via the Invites route, and the room has been initialized by another user than this client.
		{
			DateTime dateTimeLocal;
			DateTime? RetVal = null;

			// If final time extracted from string is valid, simply convert it into a readable format
			if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateTimeLocal))
			{
				RetVal = DateTime.SpecifyKind(dateTimeLocal, DateTimeKind.Local).ToUniversalTime();
			}

			return RetVal;
		}

		// Splits an elapsed time into its largest unit (major) and the next smaller unit (minor)
		private static void IndexedTime(TimeSpan timeSpan, out string minor, out string major)
		{
			minor = "";
			major = "";

			// Only the two largest units are shown. For example, 1 day 3h 20m shows "1d" and "3h",
			// and 45 seconds shows "45s" with no minor part. A span under one second, or a
			// negative one, leaves both parts empty.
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

		public class RoomModel : DisposableCollectorBase
		{
			private CompositeDisposable _currentRowSubscriptions = new CompositeDisposable();

			private ReactiveProperty<string> _projectName = new ReactiveProperty<string>(); 
			private ReactiveProperty<string[]> _savedPaths = new ReactiveProperty<string[]>();
			
			// Used both for the UI count as well as to model updates on polled data
			private ReactiveProperty<TimeSpan> _displayedTime = new ReactiveProperty<TimeSpan>();

			private DateTime? _initializationTime;

			private PortalHelper.ApiRoom _room = new PortalHelper.ApiRoom();

			private CancellationTokenSource _timePollingToken;

			public CompositeDisposable CurrentRowSubscriptions { get { return _currentRowSubscriptions; } }
			
			public ReactiveProperty<string[]> SavedPaths
			{
				get { return _savedPaths; }
				set { _savedPaths = value; }
			}

			public ReactiveProperty<string> ProjectName
			{
				get { return _projectName; }
				set { _projectName = value; }
			}

			public ReactiveProperty<TimeSpan> DisplayedTime
			{
				get { return _displayedTime; }
				set { _displayedTime = value; }
			}

			public DateTime? InitializationTime
			{
				get { return _initializationTime; }
				set { _initializationTime = value; }
			}

			public PortalHelper.ApiRoom Room
			{
				get { return _room; }
				set { _room = value; }
			}
		

			public RoomModel(PortalHelper.ApiRoom room)
			{
				_room = room;
			}


			public void HookupView(MgList.RowModel rowModel)
			{
				var rowController = UiListStandardController.GetRow(rowModel);

				if (rowController == null)
				{
					return;
				}

				var inviteText = rowController.View.Registry.Get<MgText>("txt_label");
				var creatorText = rowController.View.Registry.Get<MgText>("LeftBottomSubLabel");
				var timeLabelMajor = rowController.View.Registry.Get<MgText>("RightTopSubLabel");
				var timeLabelMinor = rowController.View.Registry.Get<MgText>("RightBottomSubLabel");


				// When the row's view is detached, every subscription for the row is dropped, this
				// one included. This stops a reused row view from also being written by an earlier
				// model.
				rowModel.ViewDetachedStream
					.Subscribe(_ =>
					{
						CurrentRowSubscriptions.Clear();
					})
					.AddTo(CurrentRowSubscriptions);


				creatorText.text = Room.CreatorId;

				
				ProjectName
					.Subscribe(projectName =>
					{
						rowController.View.Label.text = projectName;
					})
					.AddTo(_currentRowSubscriptions);
				
		
				DisplayedTime
					.Subscribe((TimeSpan Time) =>
					{
						string minor = "";
						string major = "";
						IndexedTime(Time, out minor, out major);

						timeLabelMajor.text = major;
						timeLabelMinor.text = minor;
					})
					.AddTo(_currentRowSubscriptions);

				SavedPaths
					.Subscribe((string[] Paths) =>
					{
						// If there is more than one project with these properties
						if (Paths.Length > 1)
						{
							inviteText.color = rowController.View.Registry.Get<Color>("MultipleProjectsColor");
							creatorText.color = rowController.View.Registry.Get<Color>("MultipleProjectsColor");
							timeLabelMajor.color = rowController.View.Registry.Get<Color>("MultipleProjectsColor");
							timeLabelMinor.color = rowController.View.Registry.Get<Color>("MultipleProjectsColor");
						}
						else
						{
							inviteText.color = rowController.View.Registry.Get<Color>("SingleProjectColor");
							creatorText.color = rowController.View.Registry.Get<Color>("SingleProjectColor");
							timeLabelMajor.color = rowController.View.Registry.Get<Color>("SingleProjectColor");
							timeLabelMinor.color = rowController.View.Registry.Get<Color>("SingleProjectColor");
						}
					})
					.AddTo(_currentRowSubscriptions);
			}





			public async Task RoomTimePolling()
			// Poll data only when there is one model instanciated. That means, one time per invitation, or per hosted room
			{
				// Dispose cancels only the source created by the latest call. Calling this method
				// twice would leave the first loop running.
				_timePollingToken = new CancellationTokenSource();
				while (!_timePollingToken.IsCancellationRequested)
				{
					// A null start time shows zero, so a row keeps updating even before any time
					// is known.
					if (InitializationTime != null)
					{
						// Update the target object
						DisplayedTime.Value = DateTime.UtcNow.Subtract((DateTime)InitializationTime);
					}
					else { DisplayedTime.Value = TimeSpan.Zero; }

					// Get fresh time data in 1 second
					await Awaiters.Seconds(1f);
				}
			}

			// Sort the collection of RoomModels by date
			public static int CompareByInitializationTime(RoomModel a, RoomModel b)
			{
				// Ordering by latest 
				if (a.InitializationTime == null && b.InitializationTime == null) { return 0; }
				// Nullable types ordering: null types first
				else if (a.InitializationTime == null) { return -1; }
				else if (b.InitializationTime == null) { return  1; }
				else
				{
					// The comparison is reversed, b against a, which puts later start times first.
					DateTime bInitializationTime = b.InitializationTime.Value;
					return bInitializationTime.CompareTo(a.InitializationTime.Value);
				}
			}

			public override void Dispose()
			{
				_timePollingToken?.Cancel();

				base.Dispose();
			}
		}




		class View
		{
			[UiTagRoot]
			public MgMonoControl Root { get; private set; }

			[UiTag("NoHostedRoomsText")]
			public MgText NoHostedRoomsText { get; private set; }

			[UiTag("HostedRoomsList")]
			public MgList HostedRoomsList { get; private set; }

			[UiTag("HostedRoomsPanel")]
			public MgMonoControl HostedRoomsPanel { get; private set; }


			[UiTag("CloseAllRoomsButton")]
			public MgButton CloseAllRoomsButton { get; private set; }
			
			[UiTag("NoInvitesText")]
			public MgText NoInvitesText { get; private set; }

			[UiTag("InvitedRoomsList")]
			public MgList InvitedRoomsList { get; private set; }

			[UiTag("InvitedRoomsPanel")]
			public MgMonoControl InvitedRoomsPanel { get; private set; }

			[UiTag("ClearAllInvitesButton")]
			public MgButton ClearAllInvitesButton { get; private set; }
		}

		public class Factory : Zenject.PlaceholderFactory<RectTransform, InvitesScreen>
		{
		}
	}
}
