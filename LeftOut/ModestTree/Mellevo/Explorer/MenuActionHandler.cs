using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.ExModel;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Hotspot;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using System.Threading.Tasks;

namespace ModestTree.Mellevo.Explorer
{
	// This class manages menu button interactions between the client and
	// server apps.
	//
	// Internally when online, it will pass the state off to the ExplorerClient
	// class, which will in turn send command messages to the server app.
	public class MenuActionHandler : DisposableCollectorBase, IInitializable
	{
		/// <summary>
		/// Describes one triggered action: where it came from, its placement, and the action data
		/// it uses.
		/// </summary>
		public class InteractionInfo
		{
			public string SourceId;
			public Vector3 Position;
			public Quaternion Rotation;
			public bool DisplayInWorld;
			public bool IsSceneObject;
			public ActionData Data;
		}

		readonly SerializationManager _serializationManager;
		readonly PlayerUiErrorSignal _playerUiErrorSignal;
		readonly PermissionsManager _permissionsManager;
		readonly AsyncProcessor _asyncProcessor;
		readonly ExplorerClient _client;
		readonly IAssetManager _assetManager;
		readonly AudioHandler _audioHandler;
		readonly SceneManager _sceneManager;
		readonly StateManager _stateManager;
		readonly SignalBus _signalBus;

		readonly Subject<InteractionInfo> _actionTriggeredStream =
			new Subject<InteractionInfo>();

		/// <summary>
		/// Listeners clear any shown content when this fires.
		/// </summary>
		readonly Subject _hideDisplayStream = new Subject();

		/// <summary>
		/// Holds only the latest action received during catch-up; a hide received in that window
		/// clears it.
		/// </summary>
		ExCommandMessage _lastInitialMessage;
		bool _clientInitialComplete;

		AudioHandler.AudioData _currentAudio;
		InteractionInfo _activeInfo;

		PublishData _publishData;

		[Inject]
		public MenuActionHandler(
			SerializationManager serializationManager,
			PlayerUiErrorSignal playerUiErrorSignal,
			PermissionsManager permissionsManager,
			AsyncProcessor asyncProcessor,
			ExplorerClient client,
			IAssetManager assetManager,
			AudioHandler audioHandler,
			SceneManager sceneManager,
			StateManager stateManager,
			SignalBus signalBus)
		{
			_serializationManager = serializationManager;
			_playerUiErrorSignal = playerUiErrorSignal;
			_permissionsManager = permissionsManager;
			_asyncProcessor = asyncProcessor;
			_client = client;
			_assetManager = assetManager;
			_audioHandler = audioHandler;
			_sceneManager = sceneManager;
			_stateManager = stateManager;
			_signalBus = signalBus;
		}

		public IObservableRx<InteractionInfo> ActionTriggeredStream
		{
			get
			{
				return _actionTriggeredStream;
			}
		}

		public IObservableRx<Unit> HideDisplayStream
		{
			get
			{
				return _hideDisplayStream;
			}
		}

		public void Initialize()
		{
			// A state change always clears the current display and audio.
			_stateManager.ActiveStateChangedStream.Subscribe(HideDisplayInternal).AddTo(this);
			_client.CommandCatchUpCompletedStream.Subscribe(ClientCommandCatchUpCompleted).AddTo(this);

			// Note: Don't use Advise based events since they can be fired while we are still connecting
			_client.ActionTriggered += OnClientActionTriggered;
			_client.DisplayHidden += OnClientHideDisplay;

			// If we are offline then we don't need to wait until
			// client is initialized, since we won't fire while that's happening
			if (!_client.IsOnline)
			{
				// Online, actions wait until catch-up completes; offline nothing arrives from the
				// server, so the flag starts true.
				_clientInitialComplete = true;
			}
		}

		public override void Dispose()
		{
			_client.ActionTriggered -= OnClientActionTriggered;
			_client.DisplayHidden -= OnClientHideDisplay;

			_currentAudio?.Dispose();
			_currentAudio = null;

			base.Dispose();
		}

		public void Reinitialize(PublishData publishData)
		{
			_publishData = publishData;
		}

		public void TriggerAction(Guid actionKey)
		{
			// Menu-triggered actions have an empty source id, so they match each other when
			// deciding whether to toggle off.
			TriggerActionFromSource(string.Empty, actionKey, false, Vector3.zero, Quaternion.identity);
		}

		public void TriggerActionFromSceneObject(
			Pid actionSource, Guid actionKey, Vector3 position, Quaternion rotation)
		{
			TriggerActionFromSource(actionSource.ToString(), actionKey, true, position, rotation);
		}

		public void TriggerActionFromHitpoint(
			Guid actionSource, Guid actionKey, Vector3 position, Quaternion rotation)
		{
			TriggerActionFromSource(actionSource.ToString(), actionKey, false, position, rotation);
		}

		void TriggerActionFromSource(string sourceId, Guid actionKey, bool isSceneObject, Vector3 position, Quaternion rotation)
		{
			// Reinitialize must have supplied publish data before any trigger, or this
			// dereferences null.
			var action = _publishData.ActionTable.TryGetValue(actionKey);

			if (action == null)
			{
				Log.Error("Could not find action data with key '{0}'", actionKey);
				return;
			}

			// Triggering the same active content again from the same source acts as a toggle and
			// hides it.
			if (ShouldHide(sourceId, action))
			{
				// If this action has already been triggered then just hide it
				HideDisplay();
				return;
			}

			if (_client.IsOnline)
			{
				// Online, a command goes to the server when allowed; otherwise only display-only
				// actions run locally, and any other action is dropped silently.
				if (CanSendCommand(action.ActionType.Value))
				{
					_client.TriggerAction(sourceId,
						_serializationManager.SerializeToBinaryArray(action.ActionKey), isSceneObject, position, rotation);
				}
				else if (CanPerformLocally(action.ActionType.Value))
				{
					// If the server has the user logged in as a coach
					// then allow the client to change pages, play audio locally and hide current display
					// These events do nothing to change the state of the server
					TriggerActionInternal(action, sourceId, isSceneObject, position, rotation);
				}
			}
			else
			{
				TriggerActionInternal(action, sourceId, isSceneObject, position, rotation);
			}
		}

		public void HideDisplay()
		{
			if (_client.IsOnline)
			{
				if (CanSendCommand(ActionData.ActionTypes.Hide))
				{
					_client.HideDisplayCommand();
				}
				else if (CanPerformLocally(ActionData.ActionTypes.Hide))
				{
					// If the server has the user logged in as a coach
					// then allow the client to hide the display
					HideDisplayInternal();
				}
			}
			else
			{
				HideDisplayInternal();
			}
		}

		bool CanSendCommand(ActionData.ActionTypes type)
		{
			// Note: Because of client presenter mode we cannot assume that
			// it's actually the server app that is executing the state change here
			// It's better to just tell the server app to do the action that be
			// the not.  This will also handle permissions for free
			if (_client.IsPresenter)
			{
				return true;
			}

			// This is an exception specifically for this type, because normally you
			// need a EX to change the page, but in cases where we are
			// pressing that button from the library, AND permissions is set
			// to allow to change lesson, we are allowed to send this request to
			// EX
			return type == ActionData.ActionTypes.ChangeLesson
				&& _permissionsManager.CurrentPermissions.ChangeLessonEnabled;
		}

		/// <summary>
		/// Local actions only change what this client shows or hears; state, animation, video and
		/// lesson changes must come through the server.
		/// </summary>
		bool CanPerformLocally(ActionData.ActionTypes type)
		{
			switch (type)
			{
				case ActionData.ActionTypes.Hide:
				case ActionData.ActionTypes.ShowView:
				case ActionData.ActionTypes.ShowText:
				case ActionData.ActionTypes.ShowArt:
				case ActionData.ActionTypes.PlayAudio:
				{
					return true;
				}
				case ActionData.ActionTypes.ShowVideo:
				case ActionData.ActionTypes.ChangeState:
				case ActionData.ActionTypes.ToggleAnimation:
				case ActionData.ActionTypes.ChangeLesson:
				{
					// Cannot allow to change page or it would
					// change EX pages
					return false;
				}
				default:
				{
					return false;
				}
			}
		}

		bool ShouldHide(string actionSource, ActionData actionData)
		{
			if (_activeInfo == null || _activeInfo.SourceId != actionSource)
			{
				return false;
			}

			if (actionData.ActionType != _activeInfo.Data.ActionType)
			{
				return false;
			}

			switch (actionData.ActionType.Value)
			{
				case ActionData.ActionTypes.ShowView:
				case ActionData.ActionTypes.ShowText:
				case ActionData.ActionTypes.ShowArt:
				{
					return (_activeInfo.Data.ActionKey == actionData.ActionKey);
				}
				case ActionData.ActionTypes.PlayAudio:
				{
					// Audio toggles off only while it is still playing; a finished clip plays
					// again instead.
					return _activeInfo.Data.ActionKey == actionData.ActionKey && _currentAudio != null && _currentAudio.IsPlaying;
				}
			}

			return false;
		}

		void TriggerActionInternal(ActionData actionData, string actionSource, bool isSceneObject, Vector3 position, Quaternion rotation)
		{
			Assert.That(actionData != null);

			// Hard to imagine how this would cause problems but may as well do this
			// before changing _activeInfo
			_currentAudio?.Dispose();
			_currentAudio = null;

			// Cleared before the switch so the early error returns leave no stale active info.
			_activeInfo = null;

			switch (actionData.ActionType.Value)
			{
				case ActionData.ActionTypes.ChangeState:
				{
					if (!actionData.StateId.HasValue)
					{
						_playerUiErrorSignal.Fire(
							Guid.Empty, "State not set in hitpoint");
						return;
					}

					var state = _stateManager.GetState(actionData.StateId.Value);

					if (state == null)
					{
						_playerUiErrorSignal.Fire(
							Guid.Empty, "Unable to find state");
						return;
					}

					_stateManager.SetState(state);
					break;
				}
				case ActionData.ActionTypes.ShowView:
				case ActionData.ActionTypes.ShowText:
				case ActionData.ActionTypes.ShowArt:
				case ActionData.ActionTypes.ShowVideo:
				case ActionData.ActionTypes.PlayAudio:
				{
					ProcessAction(actionData, actionSource, isSceneObject, position, rotation);
					break;
				}
				case ActionData.ActionTypes.ToggleAnimation:
				{
					PlayAnimation(actionData.AnimationName);
					break;
				}
				case ActionData.ActionTypes.ChangeLesson:
				{
					if (!actionData.FileId.HasValue)
					{
						_playerUiErrorSignal.Fire(
							Guid.Empty, "Lesson not set in hitpoint");
						return;
					}

					_asyncProcessor.Process(ChangeLesson(actionData.FileId.Value));
					break;
				}
			}
		}

		void PlayAnimation(string animationName)
		{
			var animationRoot = _sceneManager.AnimationRootView.Value;

			if (animationRoot.AnimationNames.ContainsItem(animationName))
			{
				// Toggle it on and off
				var changeData = new StateData();

				changeData.ModelState = StateData.ModelStates.Changed;
				changeData.SceneObjectChanges = new List<SceneObjectChangeData>();

				// The same animation flips its paused flag; a different animation always starts
				// unpaused.
				var isPaused = animationRoot.Animator.AnimationName.Value == animationName
					? !animationRoot.Animator.IsPaused.Value : false;

				changeData.SceneObjectChanges.Add(new SceneObjectChangeData()
				{
					Id = animationRoot.Id,
					AnimationData = new AnimationData()
					{
						AnimationName = animationName,
						IsPaused = isPaused
					}
				});

				_stateManager.ApplyChange(changeData);
			}
			else
			{
				Log.Warn("Animation '{0}' is not a valid animation for the current animation root", animationName);
			}
		}

		async Task ChangeLesson(Guid key)
		{
			// The lesson file is resolved first, so an unknown key reports an error instead of
			// loading.
			var fileEntry = await _assetManager.ResolveEntry(key);

			if (fileEntry == null)
			{
				_playerUiErrorSignal.Fire(
					Guid.Empty, "Unable to get lesson file");
				return;
			}

			// This will never be the case unless the permissions status changed
			// since the actionData was setup
			if (_permissionsManager.CurrentPermissions.ChangeLessonEnabled)
			{
				if (_client.IsOnline)
				{
					_client.ChangeLesson(key);
				}
				else
				{
					// We still need to fire this since this class can currently
					// handle these events even outside the multiplayer setting
					_signalBus.Fire(new LoadLessonSignal(key));
				}
			}
		}

		void ProcessAction(ActionData data, string source, bool isSceneObject, Vector3 position, Quaternion rotation)
		{
			var info = new InteractionInfo();

			info.DisplayInWorld = false;
			info.SourceId = source;
			info.Position = position;
			info.Rotation = rotation;

			info.Data = data;

			if (info.Data.ActionType == ActionData.ActionTypes.PlayAudio)
			{
				// With no file id, the clip is loaded with an empty Guid.
				_currentAudio = _audioHandler.PlayAudio(info.Data.FileId ?? Guid.Empty, position, rotation);
				// A finished clip disposes itself; _currentAudio may still point at it until the
				// next clear, and disposing it twice goes through the same Dispose.
				_currentAudio.PlayComplete.Subscribe(_currentAudio.Dispose).AddTo(_currentAudio);
			}

			_activeInfo = info;

			_actionTriggeredStream.OnNext(info);
		}

		void HideDisplayInternal()
		{
			_currentAudio?.Dispose();
			_currentAudio = null;
			_activeInfo = null;
			_hideDisplayStream.OnNext();
		}

		void ClientCommandCatchUpCompleted(bool value)
		{
			// Catch-up can report false, which sends later messages back into buffering.
			_clientInitialComplete = value;

			if (!_clientInitialComplete)
			{
				return;
			}

			// After catch-up, only the last buffered action is replayed; if there is none, the
			// display is cleared to match the server.
			if (_lastInitialMessage != null)
			{
				var actionKey = _serializationManager.DeserializeFromBinary<Guid>(_lastInitialMessage.Bytes);

				ActionData actionData;
				if (_publishData.ActionTable.TryGetValue(actionKey, out actionData))
				{
					TriggerActionInternal(actionData, _lastInitialMessage.Name, _lastInitialMessage.BooleanValue,
						_lastInitialMessage.LocalPosition, _lastInitialMessage.LocalRotation);
				}
				else
				{
					Log.Error("Unable to find action with id '{0}'", actionKey);
				}
			}
			else
			{
				HideDisplayInternal();
			}

			_lastInitialMessage = null;
		}

		void OnClientActionTriggered(ExCommandMessage message)
		{
			if (!_clientInitialComplete)
			{
				// This means that the server is still catching up
				// with the client, so we will wait till it's completed
				// before triggering an action
				_lastInitialMessage = message;
			}
			else
			{
				var actionKey = _serializationManager.DeserializeFromBinary<Guid>(message.Bytes);

				ActionData actionData;
				if (_publishData.ActionTable.TryGetValue(actionKey, out actionData))
				{
					TriggerActionInternal(actionData, message.Name, message.BooleanValue, message.LocalPosition, message.LocalRotation);
				}
				else
				{
					Log.Error("Unable to find action with id '{0}'", actionKey);
				}
			}

			// Every received command is acknowledged, including buffered and unknown ones, so the
			// client's command flow keeps moving.
			_client.CommandComplete();
		}

		void OnClientHideDisplay(ExCommandMessage message)
		{
			if (!_clientInitialComplete)
			{
				// This means that the server is still catching up
				// with the client, so we will wait till it's completed
				// before triggering an action
				_lastInitialMessage = null;
			}
			else
			{
				HideDisplayInternal();
			}

			_client.CommandComplete();
		}
	}
}
