/*
 * Holds the published states and the current flattened state, and routes each state or scene
 * object change to the network client when online or to local handling when offline. In both cases
 * the local effect comes from the *Internal methods, which update _flattenedStateData and then
 * emit on the streams that SceneManager subscribes to. When online, those methods run when the
 * client delivers the command back, after which CommandComplete is called. Reinitialize must run
 * before any state is set, because it links each state to its parent or to the master state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class StateManager : DisposableCollectorBase, IInitializable
	{
		/// <summary>
		/// Emits the selected unflattened state, while _flattenedStateChangedStream emits the
		/// merged state built from defaults and ancestors.
		/// </summary>
		readonly Subject<StateData> _activeStateChangedStream = new Subject<StateData>();
		readonly Subject<StateData> _flattenedStateChangedStream = new Subject<StateData>();
		readonly Subject<SceneObjectChangeData> _sceneObjectChangedStream = new Subject<SceneObjectChangeData>();
		readonly Subject<HitPointChangeData> _hitPointChangedStream = new Subject<HitPointChangeData>();
		readonly Subject<StateData> _stateDataChangedStream = new Subject<StateData>();

		readonly SerializationManager _serializationManager;
		readonly ExplorerClient _client;
		readonly ModelManager _modelManager;

		PublishData _publishData;
		/// <summary>
		/// Null until the first SetStateInternal, and the change methods write into it, so a state
		/// must be set before any change is applied.
		/// </summary>
		StateData _flattenedStateData;
		Guid? _currentStateId;
		bool _clientInitialComplete;
		/// <summary>
		/// Position of the current state in _publishData.States, used for next and previous
		/// navigation.
		/// </summary>
		int _currentStateIndex;

		public IObservableRx<StateData> ActiveStateChangedStream
		{
			get { return _activeStateChangedStream; }
		}

		public IObservableRx<StateData> FlattenedStateChangedStream
		{
			get { return _flattenedStateChangedStream; }
		}

		public IObservableRx<SceneObjectChangeData> SceneObjectChangedStream
		{
			get { return _sceneObjectChangedStream; }
		}

		public IObservableRx<HitPointChangeData> HitPointChangedStream
		{
			get { return _hitPointChangedStream; }
		}

		public IObservableRx<StateData> StateDataChangedStream
		{
			get { return _stateDataChangedStream; }
		}

		public StateData FlattenedStateData
		{
			get { return _flattenedStateData; }
		}

		public StateManager(
			SerializationManager serializationManager,
			ExplorerClient client,
			ModelManager modelManager)
		{
			_serializationManager = serializationManager;
			_client = client;
			_modelManager = modelManager;
		}

		public void Initialize()
		{
			_client.CommandCatchUpCompletedStream.Subscribe(OnCommandCatchUpCompleted).AddTo(this);
			_client.SlideChanged += OnClientSlideChange;
			_client.StateDataChanged += OnClientStateDataChanged;
			_client.SceneObjectViewChanged += OnClientSceneObjectViewChanged;

			if (!_client.IsOnline)
			{
				_clientInitialComplete = true;
			}
		}

		public override void Dispose()
		{
			_client.SlideChanged -= OnClientSlideChange;
			_client.StateDataChanged -= OnClientStateDataChanged;
			_client.SceneObjectViewChanged -= OnClientSceneObjectViewChanged;
			base.Dispose();
		}

		public void Reinitialize(PublishData publishData)
		{
			_publishData = publishData;

			// A state with no parent id, or whose parent id matches no state, is linked to
			// MasterStateData; FirstOrDefault takes the first match.
			foreach (var state in publishData.States)
			{
				StateData parent = null;

				if (state.ParentStateId.HasValue)
				{
					parent = publishData.States.FirstOrDefault(x => x.Id == state.ParentStateId.Value);
				}

				state.ParentStateData = parent ?? publishData.MasterStateData;
			}
		}

		public void SetState(Guid stateId)
		{
			// Single throws when no state or more than one state has this id.
			SetState(_publishData.States.Single(cur => cur.Id == stateId));
		}

		public void SetState(StateData newState)
		{
			// When online this only sends a command; local state changes when the command comes
			// back through OnClientSlideChange.
			if (_client.IsOnline)
			{
				_client.ChangeSlideCommand(newState.Id);
			}
			else
			{
				SetStateInternal(newState);
				_activeStateChangedStream.OnNext(newState);
			}
		}

		public StateData GetState(Guid stateId)
		{
			return _publishData.States.SingleOrDefault(cur => cur.Id == stateId);
		}

		public void ApplyChange(SceneObjectChangeData change)
		{
			// Ids is left null, so ApplyChangeInternal targets the change's own Id, or the free
			// mode subtree when that Id is Pid.Empty.
			var netChangeData = new SceneObjectNetworkChangeData { ChangeData = change };

			if (_client.IsOnline)
			{
				_client.SceneObjectViewChange(_serializationManager.SerializeToBinaryArray(netChangeData));
			}
			else
			{
				ApplyChangeInternal(netChangeData);
			}
		}

		public void ApplyChange(List<Pid> pids, SceneObjectChangeData change)
		{
			var netChangeData = new SceneObjectNetworkChangeData { Ids = pids, ChangeData = change };

			if (_client.IsOnline)
			{
				_client.SceneObjectViewChange(_serializationManager.SerializeToBinaryArray(netChangeData));
			}
			else
			{
				ApplyChangeInternal(netChangeData);
			}
		}

		public void ApplyChange(StateData change)
		{
			if (_client.IsOnline)
			{
				// When online, the change reaches _flattenedStateData only when it comes back
				// through OnClientStateDataChanged.
				_client.StateDataChangeCommand(_serializationManager.SerializeToBinaryArray(change));
			}
			else
			{
				ApplyChangeInternal(change);
			}
		}

		public void NextState()
		{
			// Nothing happens until a state has been set.
			if (!_currentStateId.HasValue)
			{
				return;
			}

			// Wraps forward; with 5 states and index 4 this gives (5 + 4 + 1) % 5 = 0.
			var newIndex = (_publishData.States.Count + _currentStateIndex + 1) % _publishData.States.Count;
			Move(newIndex);
		}

		public void PreviousState()
		{
			if (!_currentStateId.HasValue)
			{
				return;
			}

			// Adding Count keeps the operand non-negative; with 5 states and index 0 this gives (5
			// + 0 - 1) % 5 = 4.
			var newIndex = (_publishData.States.Count + _currentStateIndex - 1) % _publishData.States.Count;
			Move(newIndex);
		}

		void OnClientSlideChange(ExCommandMessage message)
		{
			// The message name carries the state id; Guid.Parse throws if it is not a valid Guid.
			var stateId = Guid.Parse(message.Name);

			if (stateId == Guid.Empty)
			{
				// This means to use the initial state id
				stateId = _publishData.InitialStateId;
			}

			var state = _publishData.States.Single(cur => cur.Id == stateId);
			SetStateInternal(state);
			_activeStateChangedStream.OnNext(state);
			// Acknowledges the command only after local state and the stream have been updated.
			_client.CommandComplete();
		}

		void OnClientStateDataChanged(ExCommandMessage message)
		{
			var change = _serializationManager.DeserializeFromBinary<StateData>(message.Bytes);
			ApplyChangeInternal(change);
			_client.CommandComplete();
		}

		void OnClientSceneObjectViewChanged(ExCommandMessage message)
		{
			var change = _serializationManager.DeserializeFromBinary<SceneObjectNetworkChangeData>(message.Bytes);
			ApplyChangeInternal(change);
			_client.CommandComplete();
		}

		void Move(int index)
		{
			index = Mathf.Clamp(index, 0, _publishData.States.Count);
			var state = _publishData.States[index];
			SetState(state);
		}

		void ApplyChangeInternal(SceneObjectNetworkChangeData change)
		{
			// With no Ids, the change targets its own Id; with Ids, the same change is copied onto
			// each listed Pid.
			if (change.Ids == null || change.Ids.Count == 0)
			{
				if (change.ChangeData.Id == Pid.Empty)
				{
					// Apply the change to every child of the free mode root
					// The free mode root can be changed during the playback of a presentation, so it's inadequate
					// to just apply it to the root of the scene
					var freeModeRootId = _flattenedStateData.FreeModeRoot;
					ModelManager.PidHierarchyObject root;

					if (freeModeRootId.HasValue && freeModeRootId.Value != Pid.Empty)
					{
						root = _modelManager.GetHierarchyObject(freeModeRootId.Value);
					}
					else
					{
						root = _modelManager.GetRootObject();
					}

					ApplyRecurvivly(root, change.ChangeData);
				}
				else
				{
					// The merged entry for the Pid is updated, but the raw change is what gets
					// emitted to SceneManager.
					var flattenedChangeData = _flattenedStateData.GetSceneObjectChangeData(change.ChangeData.Id, true);
					flattenedChangeData.Apply(change.ChangeData);
					_sceneObjectChangedStream.OnNext(change.ChangeData);
				}
			}
			else
			{
				// Apply the same change to multiple pids
				foreach (var id in change.Ids)
				{
					var flattenedChangeData = _flattenedStateData.GetSceneObjectChangeData(id, true);
					flattenedChangeData.Apply(change.ChangeData);
					// The same ChangeData instance is re-targeted before each emit, so subscribers
					// see one object whose Id differs on each call.
					change.ChangeData.Id = id;
					_sceneObjectChangedStream.OnNext(change.ChangeData);
				}
			}
		}

		/// <summary>
		/// Children are updated and emitted before their parent, and the merged entry is emitted
		/// rather than the raw change.
		/// </summary>
		void ApplyRecurvivly(ModelManager.PidHierarchyObject current, SceneObjectChangeData change)
		{
			var flattenedChangeData = _flattenedStateData.GetSceneObjectChangeData(current.Id, true);
			flattenedChangeData.Apply(change);

			if (current.Children != null)
			{
				foreach (var child in current.Children)
				{
					ApplyRecurvivly(child, change);
				}
			}

			_sceneObjectChangedStream.OnNext(flattenedChangeData);
		}

		void ApplyChangeInternal(StateData change)
		{
			_flattenedStateData.Apply(change);
			_stateDataChangedStream.OnNext(change);
		}

		void SetStateInternal(StateData state)
		{
			_currentStateIndex = _publishData.States.IndexOf(state);
			_currentStateId = state.Id;

			// Starts from the defaults and then applies ancestors oldest first, so a state's own
			// values override its parents'.
			var newStateData = new StateData();
			newStateData.Id = state.Id;
			newStateData.Apply(StateData.DefaultStateData);

			ApplyStateDataRecursivly(state, newStateData);

			_flattenedStateData = newStateData;
			// The merged state replaces the old one before being emitted, so later ApplyChange
			// calls write into the new state.
			_flattenedStateChangedStream.OnNext(_flattenedStateData);
		}

		void ApplyStateDataRecursivly(StateData stateData, StateData newState)
		{
			if (stateData.ParentStateData != null)
			{
				ApplyStateDataRecursivly(stateData.ParentStateData, newState);
			}

			newState.Apply(stateData);
		}

		void OnCommandCatchUpCompleted(bool value)
		{
			_clientInitialComplete = value;
		}
	}
}
