/*
 * Holds the active state built from published state data, switches between states and routes state
 * and scene object changes either to the explorer client or straight into the active state.
 * SetState defers to the client's ChangeState command when connected; SetStateInternal then asks
 * registered execution handlers to clear, and Tick retries the switch until no handler reports
 * IsExecuting. While connected, ApplyChange only merges into a pending batch that LateTick sends
 * once per frame. Received or disconnected changes go through ApplyChangeInternal, which updates
 * the active state and publishes on the Rx subjects. Lookups and navigation need publish data from
 * Reinitialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;
using Pid = ModestTree.Util.Pid;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Ticks are used for two deferred jobs: Tick finishes a state switch that handlers are still
    /// blocking, and LateTick flushes changes batched during the frame.
    /// </summary>
    public class StateManager : DisposableCollectorBase, IInitializable, ITickable, ILateTickable
    {
        private readonly SerializationManager _serializationManager;
        private readonly ExplorerClient _explorerClient;
        private readonly ModelManager _modelManager;

        /// <summary>
        /// Raised once per scene object touched, including each node of a recursive apply, so
        /// subscribers see per-object updates rather than one event per call.
        /// </summary>
        private readonly Subject<SceneObjectChangeArgs> _sceneObjectChangedStream = new Subject<SceneObjectChangeArgs>();
        private readonly Subject<HitPointChangeData> _hitPointChangedStream = new Subject<HitPointChangeData>();

        /// <summary>
        /// Raised with the incoming change, not the merged active state, after it has been applied
        /// to _activeState.
        /// </summary>
        private readonly Subject<StateDataChangeArgs> _stateDataChangedStream =
            new Subject<StateDataChangeArgs>();

        /// <summary>
        /// Raised only when a state switch completes in TryCompleteSetStateInternal, carrying
        /// _activeState itself.
        /// </summary>
        private readonly Subject<StateDataChangeArgs> _activeStateChangedStream =
            new Subject<StateDataChangeArgs>();

        private readonly List<IStateExecutionHandler> _stateExecutionHandlers = new List<IStateExecutionHandler>();

        /// <summary>
        /// Pending outgoing batch while connected; ApplyChange merges into it and LateTick sends
        /// and empties it, so it is reused across frames rather than replaced.
        /// </summary>
        private readonly StateNetworkChangeData _changesToSync = new StateNetworkChangeData();

        /// <summary>
        /// Copy of the state waiting to be entered while handlers are still executing; a newer
        /// request overwrites it, so only the latest request is entered.
        /// </summary>
        private readonly StateData _requestedState = new StateData();
        /// <summary>
        /// Snapshot of the active state taken just before each completed switch.
        /// </summary>
        private readonly StateData _lastActiveState = new StateData();
        /// <summary>
        /// Copy of the active state as it was right after the switch, before later runtime changes
        /// were applied to _activeState.
        /// </summary>
        private readonly StateData _cachedActiveState = new StateData();
        /// <summary>
        /// The merged state in use: the entered state with all its parents applied, plus any
        /// changes applied since.
        /// </summary>
        private readonly StateData _activeState = new StateData();

        private PublishData _publishData;
        /// <summary>
        /// Ids of states whose IsListable value is true, in publish order; null when there is no
        /// publish data.
        /// </summary>
        private List<Guid> _listableStatesIds;

        /// <summary>
        /// Set as soon as a switch is requested, even if it is still deferred, so navigation works
        /// from the requested state.
        /// </summary>
        private Guid? _currentStateId;

        /// <summary>
        /// True between asking handlers to clear and the switch completing; only set when at least
        /// one handler is registered.
        /// </summary>
        private bool _isStateExiting;
        private bool _hasChangesToSync;
        /// <summary>
        /// OR-ed across batched calls, so one immediate request makes the whole pending batch
        /// immediate; reset after each flush.
        /// </summary>
        private bool _syncImmediate;

        public StateManager(SerializationManager serializationManager,
            ExplorerClient explorerClient,
            ModelManager modelManager)
        {
            _serializationManager = serializationManager;
            _explorerClient = explorerClient;
            _modelManager = modelManager;

            // These containers must exist before any ApplyChange or LateTick, since both write
            // into and clear them rather than recreating them.
            _changesToSync.StateData = new NetworkStateData();
            _changesToSync.SceneObjectChanges = new List<SceneObjectNetworkChangeData>();
        }
        public IObservableRx<StateDataChangeArgs> ActiveStateChangedStream => _activeStateChangedStream;
        public IObservableRx<SceneObjectChangeArgs> SceneObjectChangedStream => _sceneObjectChangedStream;

        public IObservableRx<HitPointChangeData> HitPointChangedStream => _hitPointChangedStream;
        public IObservableRx<StateDataChangeArgs> StateDataChangedStream => _stateDataChangedStream;

        public StateData LastActiveState => _lastActiveState;
        public StateData ActiveState => _activeState;
        public StateData CachedActiveState => _cachedActiveState;

        public IReadOnlyList<Guid> StateIds =>
            _publishData.States.Select((cur) => (Guid)cur.Id).ToList();

        public IReadOnlyList<Guid> ListableStatesIds => _listableStatesIds;
        public int StateCount => _publishData.States.Count;

        public void Initialize()
        {
            // Incoming ChangeState commands are the only way a state is entered while connected,
            // since SetState only forwards the request.
            _explorerClient.SubscribeToCommand(CommandTypes.ChangeState, OnClientStateChange);
            // Registered with AddTo(this) so the subscription is handed to the base collector
            // instead of being unsubscribed here.
            _explorerClient.OnStateChangeDataReceivedStream.Subscribe(OnStateChangeDataReceived)
                .AddTo(this);
        }

        public override void Dispose()
        {

            // Handlers are expected to remove themselves first; any left are only reported, not
            // cleared.
            if (_stateExecutionHandlers.Count > 0)
            {
                Log.Warn("state execution handlers not cleaned up before disposing StateManager");
            }

            _explorerClient.UnsubscribeFromCommand(CommandTypes.ChangeState, OnClientStateChange);
            _publishData = null;
            base.Dispose();
        }

        public void Reinitialize(PublishData publishData)
        {
            // not clearing because sessions may have already added and we want to preserve those changes
            _publishData = publishData;
            // Rebuilds the listable ids from the new data; the active state and pending batch are
            // left as they were.
            UpdateListableStatesList();
        }

        public void Tick()
        {
            if (_isStateExiting)
            {
                // Retries with the latest requested state; syncImmediate is false on this deferred
                // path whatever the original request passed.
                TryCompleteSetStateInternal(_requestedState, false);
            }
        }

        public void LateTick()
        {
            if (_hasChangesToSync)
            {
                // Sending, then clearing the two collections, keeps the batch object reused; any
                // change added after this point waits for the next LateTick.
                _changesToSync.SyncImmediate = _syncImmediate;
                _explorerClient.IssueStateDataChangeCommand(_changesToSync);
                _changesToSync.StateData.Clear();
                _changesToSync.SceneObjectChanges.Clear();
                _syncImmediate = false;
                _hasChangesToSync = false;
            }
        }

        private void UpdateListableStatesList()
        {
            if (_publishData == null)
            {
                _listableStatesIds = null;
                return;
            }

            _listableStatesIds = new List<Guid>();
            foreach (var state in _publishData.States)
            {
                // States are included only when the resolver yields true, so the order of this
                // list always matches the publish order.
                StateData.Resolvers.IsListable.GetStateValue(state, out var isListable);
                if (isListable)
                {
                    _listableStatesIds.Add(state.Id);
                }
            }
        }

        public void SetState(Guid stateId, bool force = false, bool syncImmediate = false)
        {
            // Single throws if no state or more than one state has this id.
            SetState(_publishData.States.Single((cur) => cur.Id == stateId), force, syncImmediate);
        }

        public void SetState(StateData newState, bool force = false, bool syncImmediate = false)
        {
            // When connected and not forced, the request is only forwarded; nothing changes here
            // until the ChangeState command comes back through OnClientStateChange.
            if (_explorerClient.IsConnected.Value && !force)
            {
                _explorerClient.IssueChangeStateCommand(newState.Id);
                return;
            }

            // The disconnected or forced path enters the state directly, subject to handlers still
            // executing.
            SetStateInternal(newState, syncImmediate);
        }

        public bool HasState(Guid stateId)
        {
            foreach (var state in _publishData.States)
            {
                if (state.Id == stateId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null rather than throwing when the id is unknown, unlike SetState(Guid).
        /// </summary>
        public StateData GetState(Guid stateId)
        {
            foreach (var state in _publishData.States)
            {
                if (state.Id == stateId)
                {
                    return state;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first state in publish order with a tag equal to stateTag ignoring case;
        /// states without tags are skipped.
        /// </summary>
        public StateData GetState(string stateTag)
        {
            foreach (var state in _publishData.States)
            {
                if (state.Tags != null )
                {
                    if (state.Tags.Any(t => t.CaseInsensitiveEquals(stateTag)))
                    {
                        return state;
                    }
                }
            }
            return null;
        }
         
        public StateData GetNextState()
        {
            // Unlike NextState, this only looks at the listable list, so it does not walk the full
            // state list from an unlistable current state.
            if (!_currentStateId.HasValue || _listableStatesIds.Count == 0)
            {
                return null;
            }

            var currentIndex = _listableStatesIds.IndexOf(_currentStateId.Value);
            // Wraps around: with 3 listable states and the current at index 2, (2 + 1) % 3 gives
            // 0. If the current id is not listable, IndexOf gives -1 and the result is index 0.
            var nextStateId = _listableStatesIds[(currentIndex + 1) % _listableStatesIds.Count];
            return GetState(nextStateId);
        }

        public StateData GetPreviousState()
        {
            if (!_currentStateId.HasValue || _listableStatesIds.Count == 0)
            {
                return null;
            }

            var currentIndex = _listableStatesIds.IndexOf(_currentStateId.Value);
            // Adding the count keeps the dividend non-negative: current at index 0 of 3 gives (0 -
            // 1 + 3) % 3 = 2, the last entry.
            var nextStateId = _listableStatesIds[(currentIndex - 1 + _listableStatesIds.Count) % _listableStatesIds.Count];
            return GetState(nextStateId);
        }

        /// <summary>
        /// Always applies locally, even while connected, and never adds to the outgoing batch;
        /// events are marked as immediate.
        /// </summary>
        public void ApplyChangeLocal(SceneObjectChangeData change)
        {
            var networkChange = new NetworkSceneObjectChangeData();
            networkChange.Id = change.Id;
            // The change is copied into a network change object with the same id, so the caller's
            // object is not the one stored or mutated later.
            networkChange.Apply(change);

            var changeData = new SceneObjectNetworkChangeData
            {
                ChangeData = networkChange
            };

            ApplyChangeInternal(changeData, true);
        }

        /// <summary>
        /// Same as the single change overload, but the change is applied to each listed pid instead
        /// of to its own id.
        /// </summary>
        public void ApplyChangeLocal(List<Pid> pids, SceneObjectChangeData change)
        {
            var networkChange = new NetworkSceneObjectChangeData();
            networkChange.Id = change.Id;
            networkChange.Apply(change);

            var changeData = new SceneObjectNetworkChangeData
            {
                Ids = pids,
                ChangeData = networkChange
            };

            ApplyChangeInternal(changeData, true);
        }

        /// <summary>
        /// Connected: merges into the pending hit point entry for this id, creating it if missing,
        /// and leaves the frame's immediate flag untouched.
        /// </summary>
        public void ApplyChange(HitPointChangeData change)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _hasChangesToSync = true;
                _changesToSync.StateData.GetHitPointChangeData(change.Id, true).Apply(change);
            }
            else
            {
                ApplyChangeInternal(change, false);
            }
        }

        /// <summary>
        /// A sound object change goes the way of a hit point change: merged into the pending batch
        /// when connected, else applied to the active state at once.
        /// </summary>
        public void ApplyChange(SoundObjectData change)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _hasChangesToSync = true;
                _changesToSync.StateData.GetSoundObjectChangeData(change.Id, true).Apply(change);
            }
            else
            {
                var data = new StateData();
                data.GetSoundObjectChangeData(change.Id, true).Apply(change);
                ApplyChangeInternal(data, false);
            }
        }

        /// <summary>
        /// Connected changes are batched until LateTick; disconnected ones are wrapped like
        /// ApplyChangeLocal and applied now with the given flag.
        /// </summary>
        public void ApplyChange(SceneObjectChangeData change, bool syncImmediate = true)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _hasChangesToSync = true;
                _syncImmediate |= syncImmediate;
                _changesToSync.AddSceneObjectChange(change);
            }
            else
            {
                var networkChange = new NetworkSceneObjectChangeData();
                networkChange.Id = change.Id;
                networkChange.Apply(change);

                var changeData = new SceneObjectNetworkChangeData
                {
                    ChangeData = networkChange
                };
                ApplyChangeInternal(changeData, syncImmediate);
            }
            
        }

        /// <summary>
        /// With pids, the batched or applied change targets each listed pid rather than the
        /// change's own id.
        /// </summary>
        public void ApplyChange(List<Pid> pids, SceneObjectChangeData change, bool syncImmediate = true)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _hasChangesToSync = true;
                _syncImmediate |= syncImmediate;
                _changesToSync.AddSceneObjectChange(pids, change);
            }
            else
            {
                var networkChange = new NetworkSceneObjectChangeData();
                networkChange.Id = change.Id;
                networkChange.Apply(change);
                
                var changeData = new SceneObjectNetworkChangeData
                {
                    Ids = pids,
                    ChangeData = networkChange
                };
                
                ApplyChangeInternal(changeData, syncImmediate);
            }
        }

        public void ApplyChange(StateData change, bool syncImmediate = false)
        {
            if (_explorerClient.IsConnected.Value)
            {
                if (!syncImmediate)
                {
                    syncImmediate = true;
                }

                // Connected state data changes always mark the whole batch as immediate, whatever
                // the caller passed.
                _hasChangesToSync = true;
                _syncImmediate = true;
                _changesToSync.StateData.Apply(change);
            }
            else
            {
                ApplyChangeInternal(change, syncImmediate);
            }
        }

        /// <summary>
        /// Handlers are asked to ClearState on every switch and polled through IsExecuting until
        /// the switch can complete.
        /// </summary>
        public void AddStateExecutionHandler(IStateExecutionHandler handler)
        {
            _stateExecutionHandlers.Add(handler);
        }

        public void RemoveStateExecutionHandler(IStateExecutionHandler handler)
        {
            _stateExecutionHandlers.Remove(handler);
        }

        public void NextState()
        {
            // Does nothing before any state has been entered or when no state is listable.
            if (!_currentStateId.HasValue || _listableStatesIds.Count == 0) return;

            Guid newStateId;
            if (_listableStatesIds.Contains(_currentStateId.Value))
            {
                var currentIndex = _listableStatesIds.IndexOf(_currentStateId.Value);
                // Example: listable ids [A, B, C] with current C gives (2 + 1) % 3 = 0, so A.
                newStateId = _listableStatesIds[(currentIndex + 1) % _listableStatesIds.Count];
            }
            else
            {
                // when we get to a state on our list, continue to go to the next on our state list
                var currentIndex =
                    _publishData.States.IndexOf((x) => x.Id == _currentStateId.Value);
                // Starts as the current id so that, if no listable state is found, the switch
                // re-enters the current state.
                newStateId = _publishData.States[currentIndex].Id;
                do
                {
                    // Walks forward through all states, wrapping to 0 at the end; from unlistable
                    // X in [A, X, B] with B listable, the first step lands on B.
                    currentIndex++;
                    if (currentIndex >= _publishData.States.Count)
                    {
                        currentIndex = 0;
                    }

                    if (_listableStatesIds.Contains(_publishData.States[currentIndex].Id))
                    {
                        newStateId = _publishData.States[currentIndex].Id;
                        break;
                    }
                    
                } while (_publishData.States[currentIndex].Id != _currentStateId.Value); // prevent infinite loops. currentStateId can be unlistable, so when back to starting point we'll just end on that. 
            }

            // Goes through SetState, so when connected this only issues the client command.
            SetState(newStateId);
        }

        public void PreviousState()
        {
            if (!_currentStateId.HasValue || _listableStatesIds.Count == 0) return;

            Guid newStateId;
            if (_listableStatesIds.Contains(_currentStateId.Value))
            {
                var currentIndex = _listableStatesIds.IndexOf(_currentStateId.Value);
                // Example: listable ids [A, B, C] with current A gives (0 - 1 + 3) % 3 = 2, so C.
                newStateId = _listableStatesIds[(currentIndex - 1 + _listableStatesIds.Count) % _listableStatesIds.Count];
            }
            else
            {
                // when we get to a state on our list, continue to go to the next on our state list
                var currentIndex =
                    _publishData.States.IndexOf((x) => x.Id == _currentStateId.Value);
                newStateId = _publishData.States[currentIndex].Id;
                do
                {
                    // Mirror of NextState: walks backward, wrapping to the last index below 0, and
                    // stops at the first listable state or back at the start.
                    currentIndex--;
                    if (currentIndex < 0)
                    {
                        currentIndex = _publishData.States.Count - 1;
                    }

                    if (_listableStatesIds.Contains(_publishData.States[currentIndex].Id))
                    {
                        newStateId = _publishData.States[currentIndex].Id;
                        break;
                    }
                    
                } while (_publishData.States[currentIndex].Id != _currentStateId.Value); // prevent infinite loops. currentStateId can be unlistable, so when back to starting point we'll just end on that. 
            }

            SetState(newStateId);
        }

        /// <summary>
        /// First listable state; FirstAllStates uses the full published list, including unlistable
        /// states.
        /// </summary>
        public void FirstState()
        {
            if (_listableStatesIds.Count == 0) return;
            var newStateId = _listableStatesIds.First();
            SetState(newStateId);
        }
        public void FirstAllStates()
        {
            if (_publishData.States.Count == 0) return;
            var newState = _publishData.States.First();
            SetState(newState);
        }

        /// <summary>
        /// Last listable state; LastAllStates uses the full published list instead.
        /// </summary>
        public void LastState()
        {
            if (_listableStatesIds.Count == 0) return;
            var newStateId = _listableStatesIds.Last();
            SetState(newStateId);
        }

        public void LastAllStates()
        {
            if (_publishData.States.Count == 0) return;
            var newState = _publishData.States.Last();
            SetState(newState);
        }

        /// <summary>
        /// Handles the ChangeState command: the message name carries the state id as text, and
        /// Guid.Parse throws if it is not a valid Guid.
        /// </summary>
        void OnClientStateChange(CommandMessage message)
        {
            var id = Guid.Parse(message.Name);
            if (id == Guid.Empty)
            {
                // An empty Guid selects the published initial state.
                id = _publishData.InitialStateId;
            }

            var state = _publishData.States.Single((cur) => cur.Id == id);
            // Applied without the connected check, since this is the path that carries out a
            // forwarded SetState request.
            SetStateInternal(state, false);
            // Reports completion of the command even when the switch is still deferred by
            // executing handlers.
            _explorerClient.CommandComplete();
        }

        void OnStateChangeDataReceived(StateNetworkChangeData changeData)
        {
            // State data is applied before the scene object changes, all with the batch's
            // SyncImmediate flag.
            ApplyChangeInternal(changeData.StateData, changeData.SyncImmediate);

            if (changeData.SceneObjectChanges != null)
            {
                foreach (var sceneObjectChange in changeData.SceneObjectChanges)
                {
                    ApplyChangeInternal(sceneObjectChange, changeData.SyncImmediate);
                }
            }

            // Marks the received change batch as handled on the client.
            _explorerClient.CommandComplete();
        }

        void Move(int index)
        {
            // Clamps out-of-range indexes: with 5 states, 7 becomes 4 and -2 becomes 0.
            index = Mathf.Clamp(index, 0, _publishData.States.Count - 1);
            var state = _publishData.States[index];
            SetState(state);
        }

        /// <summary>
        /// Picks the target in this order: explicit ids, then the whole tree or free mode roots
        /// when the change id is Pid.Empty, else the change's own id.
        /// </summary>
        private void ApplyChangeInternal(SceneObjectNetworkChangeData change, bool syncImmediate = true)
        {
            if (change.Ids == null || change.Ids.Count == 0)
            {
                // No ids specified. Apply top-down from model root to all children
                if (change.ChangeData.Id == Pid.Empty)
                {
                    // The null-conditional makes a null root list compare false, so it is treated
                    // the same as an empty one.
                    if (_activeState.FreeModeRoots?.Count > 0)
                    {
                        // Specific free mode objects specified as roots
                        foreach (var freeModeRoot in _activeState.FreeModeRoots)
                        {
                            // A Pid.Empty entry among the free mode roots stands for the whole
                            // model, so the change is applied from the scene root.
                            if (freeModeRoot == Pid.Empty)
                            {
                                // This is the root: apply recursively
                                ApplyRecursively(_modelManager.Root, change.ChangeData, syncImmediate);
                            }
                            else
                            {
                                // This is a specific free mode object id. Apply recursively from this node
                                ApplyRecursively(_modelManager.GetHierarchyObject(freeModeRoot),
                                    change.ChangeData, syncImmediate);
                            }
                        }
                    }
                    else
                    {
                        // No free mode roots are specified. Apply recursively from the scene root
                        ApplyRecursively(_modelManager.Root, change.ChangeData, syncImmediate);
                    }
                }
                else
                {
                    // The stored entry is created if missing and merged with the change; the event
                    // carries the incoming change, not the merged entry.
                    _activeState.GetSceneObjectChangeData(change.ChangeData.Id, true).Apply(change.ChangeData);
                    var args = new SceneObjectChangeArgs
                    {
                        SceneObjectData = change.ChangeData,
                        SyncImmediate = syncImmediate
                    };
                    _sceneObjectChangedStream.OnNext(args);
                }
            }
            else
            {
                // Apply to specified ids
                foreach (var id in change.Ids)
                {
                    // The same ChangeData object is reused for every id; its Id is overwritten
                    // just before each event, so each event reports its own pid and the object
                    // ends with the last id.
                    _activeState.GetSceneObjectChangeData(id, true).Apply(change.ChangeData);
                    change.ChangeData.Id = id;
                    var args = new SceneObjectChangeArgs
                    {
                        SceneObjectData = change.ChangeData,
                        SyncImmediate = syncImmediate
                    };
                    _sceneObjectChangedStream.OnNext(args);
                }
            }
        }

        /// <summary>
        /// Applies the change to this node's entry and then to every descendant, creating entries
        /// as needed.
        /// </summary>
        void ApplyRecursively(ModelManager.PidHierarchyObject current, SceneObjectChangeData change, bool syncImmediate)
        {
            var changeData = _activeState.GetSceneObjectChangeData(current.Id, true);
            changeData.Apply(change);

            if (current.Children != null)
            {
                foreach (var child in current.Children)
                {
                    ApplyRecursively(child, change, syncImmediate);
                }
            }

            // Raised after the children, so events come bottom-up, and it carries the node's
            // merged entry rather than the incoming change.
            var dataArgs = new SceneObjectChangeArgs
            {
                SceneObjectData = changeData,
                SyncImmediate = syncImmediate
            };
            _sceneObjectChangedStream.OnNext(dataArgs);
        }

        void ApplyChangeInternal(StateData change, bool syncImmediate)
        {
            var args = new StateDataChangeArgs
            {
                StateData = change,
                SyncImmediate = syncImmediate
            };
            
            // The change is merged into the active state before subscribers are notified, so they
            // see the updated state.
            _activeState.Apply(change);
            _stateDataChangedStream.OnNext(args);
        }

        void ApplyChangeInternal(HitPointChangeData change, bool syncImmediate)
        {
            // Wraps the single hit point change in a fresh StateData so it goes through the same
            // merge and event as a full state change.
            var data = new StateData();
            data.GetHitPointChangeData(change.Id, true).Apply(change);
            
            var args = new StateDataChangeArgs
            {
                StateData = data,
                SyncImmediate = syncImmediate
            };
            
            _activeState.Apply(data);
            _stateDataChangedStream.OnNext(args);
        }

        void SetStateInternal(StateData state, bool syncImmediate)
        {
            using (var zone = Profiling.ZoneHandle.Auto(nameof(StateManager) + "-" + nameof(SetStateInternal)))
            {
                // Commas in the state name become underscores in the profiling note; states
                // without a name are shown as Untitled State.
                var note = "State: " + (state.Name?.Replace(',','_') ?? "Untitled State");
                zone.SetNote(note);
                Profiling.MtMetricsRecorder.SetNote(note);

            _currentStateId = state.Id;
            // A switch is already waiting on handlers, so this request only replaces the waiting
            // state; Tick will enter it.
            if (_isStateExiting)
            {
                _requestedState.Clear();
                _requestedState.Id = state.Id;
                _requestedState.Apply(state);
                return;
            }

            // Every handler is asked to clear, and the exiting flag is set only when at least one
            // handler exists.
            foreach (var handler in _stateExecutionHandlers)
            {
                handler.ClearState();
                _isStateExiting = true;
            }

            // If a handler is still executing, a copy of the state is kept for Tick, since the
            // caller's object is not held directly.
            if (!TryCompleteSetStateInternal(state, syncImmediate))
            {
                _requestedState.Clear();
                _requestedState.Id = state.Id;
                _requestedState.Apply(state);
            }
            }
        }

        bool TryCompleteSetStateInternal(StateData state, bool syncImmediate)
        {
            foreach (var handler in _stateExecutionHandlers)
            {
                // Any one executing handler blocks the switch; nothing is changed until none are
                // executing.
                if (handler.IsExecuting)
                {
                    return false;
                }
            }

            // The old active state is copied to _lastActiveState before _activeState is cleared
            // and rebuilt.
            _lastActiveState.Clear();
            _lastActiveState.Id = _activeState.Id;
            _lastActiveState.Apply(_activeState);

            _activeState.Clear();
            _activeState.Id = state.Id;
            // Builds the merged state from the base of the parent chain up to this state.
            PopulatedStateRecursivly(state, _activeState);

            //cache active state to resolve runtime changes
            //this prevents live editor changes from overiting active state
            _cachedActiveState.Clear();
            _cachedActiveState.Id = state.Id;
            _cachedActiveState.Apply(_activeState);

            // Subscribers receive _activeState itself, so later changes to the active state are
            // visible through this reference.
            _activeStateChangedStream.OnNext(new StateDataChangeArgs
            {
                StateData = _activeState,
                SyncImmediate = syncImmediate
            });
            // Clearing the flag stops Tick from retrying once the switch is done.
            _isStateExiting = false;
            return true;
        }

        /// <summary>
        /// Applies the parent chain to the destination from the base state down to sourceData: for
        /// C whose parent is B whose parent is A, Apply runs for A, then B, then C.
        /// </summary>
        void PopulatedStateRecursivly(StateData sourceData, StateData destinationData)
        {
            if (sourceData == null)
            {
                return;
            }

            PopulatedStateRecursivly(sourceData.Parent, destinationData); //recursivly progress down the hierarchy to the base state
            destinationData.Apply(sourceData); //on the way back up the hierarchy combine state data.
        }

        /// <summary>
        /// Payload of SceneObjectChangedStream: the scene object data plus whether it should be
        /// synced at once.
        /// </summary>
        public struct SceneObjectChangeArgs
        {
            public SceneObjectChangeData SceneObjectData;
            public bool SyncImmediate;
        }
        
        /// <summary>
        /// Payload of StateDataChangedStream and ActiveStateChangedStream.
        /// </summary>
        public struct StateDataChangeArgs
        {
            public StateData StateData;
            public bool SyncImmediate;
        }

        /// <summary>
        /// Registered through AddStateExecutionHandler; ClearState is called when a switch starts
        /// and the switch waits while IsExecuting is true.
        /// </summary>
        public interface IStateExecutionHandler
        {
            void ClearState();
            bool IsExecuting { get; }
        }
    }
}
