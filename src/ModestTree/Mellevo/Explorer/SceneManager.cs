/*
 * Turns the model hierarchy into a tree of scene object views and keeps those views, the hit point
 * views, the sound objects, the lights and the skybox key in step with state data from the state
 * manager. Initialize only subscribes to streams. Reinitialize builds the view tree and lighting,
 * and until it has run Tick and LateTick do nothing. Each incoming state is applied fully or as a
 * delta. Each application stores the camera, transition and model state values in shared fields,
 * which then decide what transition the root view, or only flagged subtrees, start. Pointer and
 * drag events from every view are re-published, with the sending view attached, through subjects
 * that stay silent while the scene is not interactive.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ModestTree.Dalrelor;
    using ModestTree.Util;
    using UniRx;
    using UnityEngine;
    using Zenject;

    /// <summary>
    /// Subscriptions made in Initialize are registered on this object through AddTo(this). Dispose
    /// runs Cleanup before the base disposal, so views, lights and hit points are released first.
    /// </summary>
    public class SceneManager : DisposableCollectorBase, IInitializable, ITickable, ILateTickable
    {
        /// <summary>
        /// Used by ApplyEditorStateChange in place of the state's mode transition time whenever the
        /// editor reports a change of state.
        /// </summary>
        private const float _defaultEditorTransitionTime = 1.0f;

        private readonly RenderingPipelineManager _renderingPipelineManager;
        private readonly SceneObjectView.Factory _sceneObjectViewFactory;
        private readonly HitPointView.Pool _hitPointViewPool;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ExplorerClient _explorerClient;
        private readonly IInstantiator _instantiator;
        private readonly StateManager _stateManager;
        private readonly ModelManager _modelManager;
        private readonly SoundObjectController _soundObjectController;
        private readonly Settings _settings;

        /// <summary>
        /// Entries are spawned from the hit point pool and go back to it on removal. Because the
        /// dictionary is reactive, observers of HitPointViewDictionary see each add and remove.
        /// </summary>
        private readonly ReactiveDictionary<Pid, HitPointView> _hitPointViews = new ReactiveDictionary<Pid, HitPointView>();
        /// <summary>
        /// Kept free of duplicates by SetAnimations, which only adds a guid that is not already
        /// present.
        /// </summary>
        private readonly ReactiveCollection<Guid> _externalAnimations = new ReactiveCollection<Guid>();
        /// <summary>
        /// Filled while the tree is built, with every view whose HasAnimation was true at that
        /// point.
        /// </summary>
        private readonly ReactiveCollection<SceneObjectView> _animationRootViews = new ReactiveCollection<SceneObjectView>();
        /// <summary>
        /// Reinitialize seeds this with the root view. Every later replacement in
        /// ApplyStateDataInternal falls back to the root view when no listed id resolves, so a
        /// replacement never leaves it empty.
        /// </summary>
        private readonly ReactiveCollection<SceneObjectView> _freePlayRootViews = new ReactiveCollection<SceneObjectView>();
        /// <summary>
        /// Falls back to the root view whenever the state names no expand root or names one that is
        /// not in the scene.
        /// </summary>
        private readonly ReactiveProperty<SceneObjectView> _expandRootView = new ReactiveProperty<SceneObjectView>();
        private readonly ReactiveProperty<SceneObjectView> _rootView = new ReactiveProperty<SceneObjectView>();
        private readonly ReactiveProperty<SceneMode> _activeSceneMode = new ReactiveProperty<SceneMode>();
        private readonly ReactiveProperty<IMtCamera> _sceneCamera = new ReactiveProperty<IMtCamera>();
        private readonly ReactiveProperty<bool> _highlightsEnabled = new ReactiveProperty<bool>(true);
        /// <summary>
        /// The model state the scene last committed to. It is compared with _desiredModelState to
        /// decide whether the root view must start a transition.
        /// </summary>
        private readonly ReactiveProperty<StateData.ModelStates> _modelState = new ReactiveProperty<StateData.ModelStates>();
        private readonly ReactiveProperty<Guid> _skyboxAssetKey = new ReactiveProperty<Guid>();

        /// <summary>
        /// Each subject re-publishes one kind of pointer or drag event from any scene object view,
        /// paired with that view. Nothing is emitted while _interactive is false.
        /// </summary>
        private readonly Subject<SceneObjectHandlerArgs<IMgPointerDownArgs>> _objectMouseDown = new Subject<SceneObjectHandlerArgs<IMgPointerDownArgs>>();
        private readonly Subject<SceneObjectHandlerArgs<IMgPointerUpArgs>> _objectMouseUp = new Subject<SceneObjectHandlerArgs<IMgPointerUpArgs>>();
        private readonly Subject<SceneObjectHandlerArgs<IMgPointerClickArgs>> _objectMouseClicked = new Subject<SceneObjectHandlerArgs<IMgPointerClickArgs>>();
        private readonly Subject<SceneObjectHandlerArgs<IMgDragStartArgs>> _objectDragSourceStart = new Subject<SceneObjectHandlerArgs<IMgDragStartArgs>>();
        private readonly Subject<SceneObjectHandlerArgs<IMgDragTickArgs>> _objectDragSourceTick = new Subject<SceneObjectHandlerArgs<IMgDragTickArgs>>();
        private readonly Subject<SceneObjectHandlerArgs<IMgDragEndArgs>> _objectDragSourceEnd = new Subject<SceneObjectHandlerArgs<IMgDragEndArgs>>();
        private readonly Subject<SceneObjectView> _objectHasAnyActionChanged = new Subject<SceneObjectView>();
        /// <summary>
        /// Emits once after every view has run its own SyncImmediate.
        /// </summary>
        private readonly Subject<Unit> _syncImmediateStream = new Subject<Unit>();

        /// <summary>
        /// Lookup by Pid. It holds the same views as _sceneObjectList, which keeps creation order
        /// instead.
        /// </summary>
        private readonly Dictionary<Pid, SceneObjectView> _sceneObjectViews = new Dictionary<Pid, SceneObjectView>();
        /// <summary>
        /// Depth-first creation order, each parent before its children. Reinitialize copies it into
        /// _sceneObjectArray.
        /// </summary>
        private readonly List<SceneObjectView> _sceneObjectList = new List<SceneObjectView>();
        /// <summary>
        /// Holds the subscriptions to every view's events. Cleanup clears it, which disposes them
        /// along with the views.
        /// </summary>
        private readonly CompositeDisposable _sceneObjectSubs = new CompositeDisposable();

        /// <summary>
        /// Snapshot of _sceneObjectList taken at the end of Reinitialize. Tick and LateTick read it
        /// only while _initialized is true. It is also used by SetInteractive and by the broadcast
        /// for Pid.Empty changes.
        /// </summary>
        private SceneObjectView[] _sceneObjectArray;
        /// <summary>
        /// Instance of the lighting prefab, parented under the model root. Cleanup destroys it and
        /// Reinitialize creates a new one.
        /// </summary>
        private GameObject _lightingRoot;
        /// <summary>
        /// Set only while a camera-first state change is waiting in DelayStateChange. Any new state
        /// data or active state change cancels it and drops it.
        /// </summary>
        private CancellationTokenSource _transitionTokenSource;
        /// <summary>
        /// Cached from the lighting root's children. Every scene light value from state data is
        /// written to each of these lights.
        /// </summary>
        private Light[] _lights;

        private StateData.CameraTransitionOrders _cameraTransitionOrder;
        private StateData.ModelStates _desiredModelState;

        /// <summary>
        /// Read from the camera settings of each state. On a camera-first change it is also the
        /// delay before the rest of the state is applied.
        /// </summary>
        private float _cameraTransitionTime;
        /// <summary>
        /// Duration for the root view transition after an active state change. Only full state
        /// application updates it.
        /// </summary>
        private float _stateTransitionTime;
        private float _modeTransitionTime;

        /// <summary>
        /// True once the client is known to be caught up, either because it was not connected at
        /// Initialize or because catch-up completed. While it is false, every state data change
        /// ends with an immediate sync.
        /// </summary>
        private bool _clientInitialComplete;
        private bool _initialized;
        /// <summary>
        /// Starts true. It gates the event relays and is pushed to every view and hit point.
        /// </summary>
        private bool _interactive = true;

        public SceneManager(
            RenderingPipelineManager renderingPipelineManager,
            SceneObjectView.Factory sceneObjectViewFactory,
            HitPointView.Pool hitPointViewPool,
            AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient,
            IInstantiator instantiator,
            StateManager stateManager,
            ModelManager modelManager,
            SoundObjectController soundObjectController,
            Settings settings)
        {
            _renderingPipelineManager = renderingPipelineManager;
            _sceneObjectViewFactory = sceneObjectViewFactory;
            _hitPointViewPool = hitPointViewPool;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _instantiator = instantiator;
            _stateManager = stateManager;
            _modelManager = modelManager;
            _soundObjectController = soundObjectController;
            _settings = settings;
        }

        public IReadOnlyList<SceneObjectView> SceneObjectViews
        {
            get { return _sceneObjectList; }
        }

        public IEnumerable<HitPointView> HitPointViews
        {
            get { return _hitPointViews.Values; }
        }

        public IReadOnlyReactiveProperty<StateData.ModelStates> ModelState
        {
            get { return _modelState; }
        }

        public IReadOnlyReactiveDictionary<Pid, HitPointView> HitPointViewDictionary
        {
            get { return _hitPointViews; }
        }

        public IReadOnlyReactiveProperty<SceneMode> ActiveSceneMode
        {
            get { return _activeSceneMode; }
        }

        /// <summary>
        /// The state's sound objects (its audio), kept by the sound object controller.
        /// </summary>
        public IReadOnlyReactiveDictionary<Pid, SoundObject> SoundObjectDictionary => _soundObjectController.SoundObjectDictionary;

        /// <summary>
        /// Delegates to the sound object controller, which owns the sound objects.
        /// </summary>
        public SoundObject GetSoundObject(Pid id) => _soundObjectController.GetSoundObject(id);

        public IReadOnlyReactiveProperty<IMtCamera> SceneCamera
        {
            get { return _sceneCamera; }
        }

        public IReadOnlyReactiveProperty<bool> HighlightsEnabled
        {
            get { return _highlightsEnabled; }
        }

        public IReadOnlyReactiveProperty<SceneObjectView> RootView
        {
            get { return _rootView; }
        }

        public IReadOnlyReactiveProperty<SceneObjectView> ExpandRootView
        {
            get { return _expandRootView; }
        }

        public IReactiveCollection<Guid> ExternalAnimations
        {
            get { return _externalAnimations; }
        }

        public IReadOnlyReactiveCollection<SceneObjectView> AnimationRootViews
        {
            get { return _animationRootViews; }
        }

        public IReadOnlyReactiveCollection<SceneObjectView> FreePlayRootViews
        {
            get { return _freePlayRootViews; }
        }

        public IReadOnlyReactiveProperty<Guid> SkyboxAssetKey
        {
            get { return _skyboxAssetKey; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgPointerClickArgs>> ObjectMouseClicked
        {
            get { return _objectMouseClicked; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgPointerDownArgs>> ObjectMouseDown
        {
            get { return _objectMouseDown; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgPointerUpArgs>> ObjectMouseUp
        {
            get { return _objectMouseUp; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgDragStartArgs>> ObjectDragSourceStart
        {
            get { return _objectDragSourceStart; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgDragTickArgs>> ObjectDragSourceTick
        {
            get { return _objectDragSourceTick; }
        }

        public IObservableRx<SceneObjectHandlerArgs<IMgDragEndArgs>> ObjectDragSourceEnd
        {
            get { return _objectDragSourceEnd; }
        }

        public IObservableRx<SceneObjectView> ObjectHasAnyActionChanged
        {
            get { return _objectHasAnyActionChanged; }
        }

        public IObservableRx<Unit> SyncImmediateStream
        {
            get { return _syncImmediateStream; }
        }

        public float ModeTransitionTime
        {
            get { return _modeTransitionTime; }
        }

        public bool Interactive
        {
            get { return _interactive; }
        }

        /// <summary>
        /// ArTracking shares the value of Ar, so it also counts as XR here. Normal shares Pc and
        /// does not.
        /// </summary>
        public bool IsInXr
        {
            get { return _activeSceneMode.Value == SceneMode.Vr || _activeSceneMode.Value == SceneMode.Ar; }
        }

        /// <summary>
        /// Each handler added here reacts to a different stream from the state manager, the client
        /// or the render pipeline manager. All of them are disposed with this object.
        /// </summary>
        public void Initialize()
        {
            _stateManager.ActiveStateChangedStream.Subscribe(OnActiveStateChanged)
                .AddTo(this);
            _stateManager.SceneObjectChangedStream.Subscribe(OnSceneObjectChanged)
                .AddTo(this);
            _stateManager.HitPointChangedStream.Subscribe(OnHitPointChanged)
                .AddTo(this);
            _stateManager.StateDataChangedStream.Subscribe(OnStateDataChanged)
                .AddTo(this);
            _explorerClient.CommandCatchUpCompleted.Subscribe(OnCommandCatchUpCompleted)
                .AddTo(this);
            _renderingPipelineManager.RenderPipelineChangedStream.Subscribe(OnRenderPipelineChanged)
                .AddTo(this);

            // Without a connection no catch-up will arrive, so the scene behaves as caught up from
            // the start and state changes do not force an immediate sync.
            if (!_explorerClient.IsConnected.Value)
            {
                _clientInitialComplete = true;
            }
        }

        public override void Dispose()
        {
            Cleanup();

            base.Dispose();
        }

        /// <summary>
        /// The view array exists only after Reinitialize, and Cleanup clears _initialized, so
        /// ticking is skipped outside that window.
        /// </summary>
        public void Tick()
        {
            if (!_initialized)
            {
                return;
            }

            for (int i = 0; i < _sceneObjectArray.Length; i++)
            {
                _sceneObjectArray[i].Tick();
            }
        }

        public void LateTick()
        {
            if (!_initialized)
            {
                return;
            }

            for (int i = 0; i < _sceneObjectArray.Length; i++)
            {
                _sceneObjectArray[i].LateTick();
            }

            // Hit points tick after every scene object view, so in each frame they run after the
            // views have finished their late update.
            foreach (var hitpoint in _hitPointViews.Values)
            {
                hitpoint.LateTick();
            }
        }

        /// <summary>
        /// Clearing _initialized first stops Tick and LateTick from reaching views that are about
        /// to be disposed.
        /// </summary>
        public void Cleanup()
        {
            _initialized = false;

            foreach (var sceneObjectView in _sceneObjectViews.Values)
            {
                sceneObjectView.Dispose();
            }

            UnityEngine.Object.Destroy(_lightingRoot);
            _lightingRoot = null;
            _lights = null;

            _sceneObjectViews.Clear();
            _sceneObjectList.Clear();
            // Disposing these subscriptions detaches this manager from the events of the disposed
            // views.
            _sceneObjectSubs.Clear();
            _animationRootViews.Clear();
            _freePlayRootViews.Clear();
            _externalAnimations.Clear();

            ClearHitpoints();
            // Sound objects are released here too, so one Cleanup resets everything the scene
            // owns.
            _soundObjectController.Cleanup();
        }

        /// <summary>
        /// Each view goes back to the pool before the dictionary is emptied. Otherwise the pool
        /// would lose track of the views.
        /// </summary>
        public void ClearHitpoints()
        {
            foreach (var hitpointView in _hitPointViews.Values)
            {
                _hitPointViewPool.Despawn(hitpointView);
            }

            _hitPointViews.Clear();
        }

        /// <summary>
        /// Order matters here: clear the old scene, create the lights, build the view tree, set the
        /// root, expand root and free play roots, take the array snapshot, and only then turn
        /// ticking on.
        /// </summary>
        public void Reinitialize()
        {
            Log.Info("Initializing scene...");

            Cleanup();

            _lightingRoot = _instantiator.InstantiatePrefab(
                _settings.LightingPrefab, _modelManager.ModelRoot.transform);
            _lights = _lightingRoot.GetComponentsInChildren<Light>();

            InitializeSceneObject(_modelManager.Root, null);

            // The root's view was registered in _sceneObjectViews by the recursive build just
            // above, so this lookup finds it.
            _rootView.Value = _sceneObjectViews[_modelManager.Root.Id];
            _expandRootView.Value = _rootView.Value;
            _freePlayRootViews.Add(_rootView.Value);

            // Taken after the whole tree exists, so the per-frame loops cover every view created
            // by this build.
            _sceneObjectArray = _sceneObjectList.ToArray();

            _initialized = true;
        }

        /// <summary>
        /// Acts only when the value changes. Hit points created later pick up the current value in
        /// AddHitPoint.
        /// </summary>
        public void SetInteractive(bool interactive)
        {
            if (_interactive != interactive)
            {
                _interactive = interactive;

                foreach (var sceneObjectView in _sceneObjectArray)
                {
                    sceneObjectView.SetInteractive(_interactive);
                }

                foreach (var pointView in _hitPointViews.Values)
                {
                    pointView.SetInteractive(_interactive);
                }
            }
        }

        public void SetHighlightsEnabled(bool enabled)
        {
            _highlightsEnabled.Value = enabled;
        }

        public void SetCamera(IMtCamera camera)
        {
            _sceneCamera.Value = camera;
        }

        public void SetSceneMode(SceneMode sceneMode)
        {
            _activeSceneMode.Value = sceneMode;
        }

        /// <summary>
        /// Makes the collection match the given list by removing and adding single items, so
        /// observers see individual changes rather than a reset. For example, current [A, B] and
        /// input [B, C] remove A and then add C, giving [B, C]. A guid repeated in the input is
        /// added once.
        /// </summary>
        public void SetAnimations(List<Guid> animationGuids)
        {
            // The ToList copy lets items be removed from the collection while it is being walked.
            foreach (var currentGuid in _externalAnimations.ToList())
            {
                if (!animationGuids.Contains(currentGuid))
                {
                    _externalAnimations.Remove(currentGuid);
                }
            }

            foreach (var animationGuid in animationGuids)
            {
                if (!_externalAnimations.Contains(animationGuid))
                {
                    _externalAnimations.Add(animationGuid);
                }
            }
        }

        /// <summary>
        /// Returns null for an id with no view, and also before the first Reinitialize.
        /// </summary>
        public SceneObjectView GetSceneObjectView(Pid id)
        {
            if (_sceneObjectViews.TryGetValue(id, out var sceneObjectView))
            {
                return sceneObjectView;
            }

            return null;
        }

        /// <summary>
        /// Returns null for an id with no hit point view.
        /// </summary>
        public HitPointView GetHitPointView(Pid id)
        {
            if (_hitPointViews.TryGetValue(id, out var hitPointView))
            {
                return hitPointView;
            }

            return null;
        }

        /// <summary>
        /// Applies the camera and state-wide values in full and then starts a root transition
        /// toward the desired model state. With stateChange true the transition lasts
        /// _defaultEditorTransitionTime and both flags passed to StartTransition are true. With
        /// stateChange false the mode transition time is used and both flags are false. Scene
        /// objects and hit points are not touched here.
        /// </summary>
        public void ApplyEditorStateChange(StateData stateData, bool stateChange, bool syncImmediate)
        {
            ApplyCameraTransitionInternal(stateData, true);
            ApplyStateDataInternal(stateData, true);

            var transitionTime = stateChange ? _defaultEditorTransitionTime : _modeTransitionTime;
            _rootView.Value.StartTransition(_desiredModelState, transitionTime, stateChange, stateChange);

            // Committed after the transition starts, so the next state data change compares
            // against this model state.
            _modelState.Value = _desiredModelState;

            if (syncImmediate)
            {
                SyncImmediate();
            }
        }

        /// <summary>
        /// Full application sends every view its data from the given state, including views the
        /// state has no entry for.
        /// </summary>
        public void ApplyStateSceneObjectChanges(StateData stateData)
        {
            ApplySceneObjectChanges(stateData, true, false);
        }

        /// <summary>
        /// Sets IsInteractable on the view and on its whole subtree. This is separate from the
        /// scene-wide _interactive flag.
        /// </summary>
        public void ApplyObjectInteractivityRecursively(SceneObjectView view, bool isInteractable)
        {
            view.IsInteractable = isInteractable;

            foreach (var child in view.Children)
            {
                ApplyObjectInteractivityRecursively(child, isInteractable);
            }
        }

        /// <summary>
        /// Views sync before the stream fires, so subscribers see the views already settled.
        /// </summary>
        public void SyncImmediate()
        {
            foreach (var sceneObject in _sceneObjectViews.Values)
            {
                sceneObject.SyncImmediate();
            }

            _syncImmediateStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// A single object change is applied as a delta with no state data attached.
        /// </summary>
        private void OnSceneObjectChanged(StateManager.SceneObjectChangeArgs data)
        {
            ApplySceneObjectChange(data.SceneObjectData, null, false, data.SyncImmediate);
        }

        /// <summary>
        /// A hit point id seen for the first time gets a new view and a full application, since
        /// that view holds no earlier data. Known ids get a delta.
        /// </summary>
        private void OnHitPointChanged(HitPointChangeData data)
        {
            bool applyFull = false;

            if (!_hitPointViews.TryGetValue(data.Id, out var hitPointView))
            {
                hitPointView = AddHitPoint(data.Id);
                applyFull = true;
            }

            hitPointView.ApplyData(data, null, applyFull);
        }

        /// <summary>
        /// The syncImmediate flag also selects full application. An immediate sync replays the
        /// whole state, and otherwise only the fields present in the state data are applied.
        /// </summary>
        private void OnStateDataChanged(StateManager.StateDataChangeArgs args)
        {
            var stateData = args.StateData;
            var syncImmediate = args.SyncImmediate;

            // A camera-first change still waiting in DelayStateChange is cancelled, so it cannot
            // later overwrite this newer data.
            _transitionTokenSource?.Cancel();
            _transitionTokenSource = null;

            ApplyCameraTransitionInternal(stateData, syncImmediate);
            ApplySceneObjectChanges(stateData, syncImmediate, syncImmediate);
            ApplyHitPointChanges(stateData, syncImmediate);
            _soundObjectController.ApplySoundObjectChanges(stateData, syncImmediate, false);
            // Runs after the objects, hit points and sounds because it is what sets
            // _desiredModelState, which is read just below.
            ApplyStateDataInternal(stateData, syncImmediate);

            var transitionRequired = IsTransitionNeeded();

            if (_modelState.Value != _desiredModelState || transitionRequired)
            {
                // Switching between Custom and Animation in either direction starts no transition,
                // but the new model state is still committed below. For example, Custom to
                // Animation only sets _modelState to Animation.
                if (!((_modelState.Value == StateData.ModelStates.Custom && _desiredModelState == StateData.ModelStates.Animation) ||
                    (_modelState.Value == StateData.ModelStates.Animation && _desiredModelState == StateData.ModelStates.Custom)))
                {
                    // A change of model state moves the whole tree from the root. With the same
                    // model state, only the topmost views flagged TransitionRequired start a
                    // transition.
                    if (_modelState.Value != _desiredModelState)
                    {
                        _rootView.Value.StartTransition(_desiredModelState, _modeTransitionTime, syncImmediate, false);
                    }
                    else if (transitionRequired)
                    {
                        var transitionViews = new List<SceneObjectView>();
                        FindSubViewsRequiringTransitionRecursively(_rootView.Value, ref transitionViews);

                        foreach (var transitioner in transitionViews)
                        {
                            transitioner.StartTransition(_desiredModelState, _modeTransitionTime, syncImmediate, false);
                        }
                    }
                }

                _modelState.Value = _desiredModelState;
            }

            // Until catch-up is complete, every change is synced at once, as well as any change
            // that asks for it.
            if (syncImmediate || !_clientInitialComplete)
            {
                SyncImmediate();
            }
        }

        /// <summary>
        /// The camera values are applied in full first, so the order and duration checked below
        /// come from the incoming state.
        /// </summary>
        private void OnActiveStateChanged(StateManager.StateDataChangeArgs args)
        {
            var stateData = args.StateData;
            var syncImmediate = args.SyncImmediate;

            _transitionTokenSource?.Cancel();
            _transitionTokenSource = null;

            ApplyCameraTransitionInternal(stateData, true);

            // When the camera goes first and no immediate sync is asked for, the rest of the state
            // is deferred by the camera transition time and this handler returns.
            if (!syncImmediate && _cameraTransitionOrder == StateData.CameraTransitionOrders.CameraFirst)
            {
                _transitionTokenSource = new CancellationTokenSource();

                _asyncProcessor.Process(
                    DelayStateChange(stateData, _cameraTransitionTime, _transitionTokenSource.Token));

                return;
            }

            // Hit points, sounds and state-wide values are always applied in full here. Only the
            // scene object sync follows the request.
            ApplySceneObjectChanges(stateData, true, syncImmediate);
            ApplyHitPointChanges(stateData, true);
            _soundObjectController.ApplySoundObjectChanges(stateData, true, true);

            ApplyStateDataInternal(stateData, true);

            _modelState.Value = _desiredModelState;
            // The root transition uses the state transition time, not the mode transition time
            // used for plain state data changes.
            _rootView.Value.StartTransition(_modelState.Value, _stateTransitionTime, true, false);
        }

        /// <summary>
        /// Adds each frame's Time.deltaTime until the total reaches the delay. For example, a delay
        /// of 0.5 at about 60 frames per second waits about 30 frames. A delay of zero or less
        /// skips the loop and applies the state before the first await. Cancellation is checked
        /// after each frame and throws, so nothing is applied once the token is cancelled.
        /// </summary>
        async Task DelayStateChange(StateData stateData, float delay, CancellationToken cancelToken)
        {
            var delayT = 0.0f;

            while (delayT < delay)
            {
                await Awaiters.NextFrame;

                delayT += Time.deltaTime;
                cancelToken.ThrowIfCancellationRequested();
            }

            // Same steps as the non-deferred path of OnActiveStateChanged, except that scene
            // objects are never synced immediately here.
            ApplySceneObjectChanges(stateData, true, false);
            ApplyHitPointChanges(stateData, true);
            _soundObjectController.ApplySoundObjectChanges(stateData, true, true);

            ApplyStateDataInternal(stateData, true);

            _modelState.Value = _desiredModelState;
            _rootView.Value.StartTransition(_modelState.Value, _stateTransitionTime, true, false);
        }

        /// <summary>
        /// Returns at the first view flagged TransitionRequired. It returns false when there are no
        /// views.
        /// </summary>
        private bool IsTransitionNeeded()
        {
            foreach (var sceneObject in _sceneObjectViews.Values)
            {
                if (sceneObject.TransitionRequired)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops descending at a flagged view. Only the topmost flagged view in each branch is
        /// collected, and its flagged descendants are left out.
        /// </summary>
        private void FindSubViewsRequiringTransitionRecursively(SceneObjectView subView,
            ref List<SceneObjectView> resultingSubViews)
        {
            if (subView.TransitionRequired)
            {
                resultingSubViews.Add(subView);
                return;
            }

            foreach (var child in subView.Children)
            {
                FindSubViewsRequiringTransitionRecursively(child, ref resultingSubViews);
            }
        }

        /// <summary>
        /// In full mode every registered view is updated from the state. In delta mode only views
        /// named in SceneObjectChanges are updated, and a null change map means nothing is applied.
        /// </summary>
        private void ApplySceneObjectChanges(StateData stateData, bool applyFull, bool syncImmediate)
        {
            if (applyFull)
            {
                foreach (var sceneObject in _sceneObjectViews.Values)
                {
                    sceneObject.ApplyData(
                        stateData.GetSceneObjectChangeData(sceneObject.Id, false),
                        stateData, applyFull, syncImmediate);
                }

                return;
            }

            if (stateData.SceneObjectChanges == null)
            {
                return;
            }

            foreach (var sceneObjectChange in stateData.SceneObjectChanges.Values)
            {
                ApplySceneObjectChange(sceneObjectChange, stateData, applyFull, syncImmediate);
            }
        }

        /// <summary>
        /// In full mode the hit point views are reconciled with the state's id set: views for
        /// absent ids are returned to the pool, views for new ids are spawned, and then every
        /// remaining view gets its full data. For example, views {1, 2} and state ids {2, 3} remove
        /// 1, add 3, and then apply data to 2 and 3.
        /// </summary>
        private void ApplyHitPointChanges(StateData stateData, bool applyFull)
        {
            if (applyFull)
            {
                var hitPointIds = stateData.GetHitpointIds();
                // A copy of the keys taken before any removal. The add loop checks against this
                // copy, so an id that already had a view is never added twice.
                var idsToDelete = _hitPointViews.Keys.ToList();

                for (int i = 0; i < idsToDelete.Count; i++)
                {
                    if (!hitPointIds.Contains(idsToDelete[i]))
                    {
                        RemoveHitPoint(idsToDelete[i]);
                    }
                }

                foreach (var hitPointId in hitPointIds)
                {
                    if (!idsToDelete.Contains(hitPointId))
                    {
                        AddHitPoint(hitPointId);
                    }
                }

                foreach (var hitPoint in _hitPointViews.Values)
                {
                    hitPoint.ApplyData(stateData.GetHitPointChangeData(hitPoint.Id, false), stateData, applyFull);
                }

                return;
            }

            if (stateData.HitPointChanges == null)
            {
                return;
            }

            // In delta mode a changed id with no view gets a new view and a full application,
            // while existing views get the delta.
            foreach (var hitPointChange in stateData.HitPointChanges.Values)
            {
                if (!_hitPointViews.TryGetValue(hitPointChange.Id, out var hitPointView))
                {
                    hitPointView = AddHitPoint(hitPointChange.Id);
                    hitPointView.ApplyData(hitPointChange, stateData, true);
                }
                else
                {
                    hitPointView.ApplyData(hitPointChange, stateData, applyFull);
                }
            }
        }

        /// <summary>
        /// In full mode each state-wide value comes through its resolver and is always assigned. In
        /// delta mode a value changes only when the state data carries it. Only full mode updates
        /// _stateTransitionTime.
        /// </summary>
        private void ApplyStateDataInternal(StateData stateData, bool applyFull)
        {
            if (applyFull)
            {
                StateData.Resolvers.ExpandRoot.GetStateValue(stateData, out Pid expandRootId);

                if (expandRootId != _expandRootView.Value.Id)
                {
                    SceneObjectView newExpandRootView;

                    // An empty id means the root view. An unknown id also falls back to the root
                    // view, with a warning.
                    if (expandRootId == Pid.Empty)
                    {
                        newExpandRootView = _rootView.Value;
                    }
                    else if (!_sceneObjectViews.TryGetValue(expandRootId, out newExpandRootView))
                    {
                        Log.Warn("Desired expand root is missing from scene.");
                        newExpandRootView = _rootView.Value;
                    }

                    _expandRootView.Value = newExpandRootView;
                }

                StateData.Resolvers.FreeModeRoot.GetStateValue(stateData, out List<Pid> freeModeRootIds);

                // The free play roots are rebuilt only when the resolved id set differs from the
                // current one. SetEquals ignores order and duplicates, so [a, b] against current
                // roots b and a changes nothing. A null list always triggers a rebuild.
                if (freeModeRootIds == null ||
                    new HashSet<Pid>(freeModeRootIds)
                    .SetEquals(_freePlayRootViews.Select(x => x.Id)) == false)
                {
                    var freePlayRootViews = new List<SceneObjectView>();

                    if (freeModeRootIds == null || freeModeRootIds.Count == 0)
                    {
                        freePlayRootViews.Add(_rootView.Value);
                        _freePlayRootViews.Clear();
                        _freePlayRootViews.AddRange(freePlayRootViews);
                    }
                    else
                    {
                        var addedRoot = false;

                        // Unknown ids are logged and skipped. If none of the ids resolve, the root
                        // view is used on its own.
                        foreach (var freeModeRootId in freeModeRootIds)
                        {
                            if (_sceneObjectViews.TryGetValue(freeModeRootId, out var freePlayRootView))
                            {
                                freePlayRootViews.Add(freePlayRootView);
                                addedRoot = true;
                            }
                            else
                            {
                                Log.Warn("Desired free play root is missing from scene.");
                            }
                        }

                        if (!addedRoot)
                        {
                            freePlayRootViews.Add(_rootView.Value);
                        }

                        _freePlayRootViews.Clear();
                        _freePlayRootViews.AddRange(freePlayRootViews);
                    }
                }

                StateData.Resolvers.AmbientLight.GetStateValue(stateData, out float ambient);

                // Ambient intensity is written only when it differs from the current value. The
                // light intensity below is written to every cached light each time.
                if (RenderSettings.ambientIntensity != ambient)
                {
                    RenderSettings.ambientIntensity = ambient;
                }

                StateData.Resolvers.SceneLight.GetStateValue(stateData, out float sceneLight);

                foreach (var light in _lights)
                {
                    light.intensity = sceneLight;
                }

                StateData.Resolvers.SkyboxAssetKey.GetStateValue(stateData, out Guid skyboxAssetKey);

                if (_skyboxAssetKey.Value != skyboxAssetKey)
                {
                    _skyboxAssetKey.Value = skyboxAssetKey;
                }

                // Read last, after the roots and lighting. Callers read _desiredModelState only
                // after this method returns.
                StateData.Resolvers.StateTransitionTime.GetStateValue(stateData, out _stateTransitionTime);
                StateData.Resolvers.ModeTransitionTime.GetStateValue(stateData, out _modeTransitionTime);
                StateData.Resolvers.ModelState.GetStateValue(stateData, out _desiredModelState);

                return;
            }

            if (stateData.ExpandRoot.HasValue)
            {
                // Unlike the full path, an unknown expand root falls back to the root view without
                // a warning.
                if (!_sceneObjectViews.TryGetValue(stateData.ExpandRoot.Value, out var expandRootView))
                {
                    expandRootView = _rootView.Value;
                }

                _expandRootView.Value = expandRootView;
            }

            // An empty list is treated as present, so the root view becomes the only free play
            // root.
            if (stateData.FreeModeRoots != null)
            {
                var freePlayRootViews = new List<SceneObjectView>();
                var addedRoot = false;

                foreach (var freeModeRoot in stateData.FreeModeRoots)
                {
                    if (_sceneObjectViews.TryGetValue(freeModeRoot, out var freePlayRootView))
                    {
                        freePlayRootViews.Add(freePlayRootView);
                        addedRoot = true;
                    }
                }

                if (!addedRoot)
                {
                    freePlayRootViews.Add(_rootView.Value);
                }

                _freePlayRootViews.Clear();
                _freePlayRootViews.AddRange(freePlayRootViews);
            }

            if (stateData.AmbientLight != null)
            {
                RenderSettings.ambientIntensity = stateData.AmbientLight.Value;
            }

            if (stateData.SceneLight != null)
            {
                foreach (var light in _lights)
                {
                    light.intensity = stateData.SceneLight.Value;
                }
            }

            if (stateData.SkyboxAssetKey.HasValue)
            {
                _skyboxAssetKey.Value = stateData.SkyboxAssetKey.Value;
            }

            if (stateData.ModeTransitionTime != null)
            {
                _modeTransitionTime = stateData.ModeTransitionTime.Value;
            }

            if (stateData.ModelState != null)
            {
                _desiredModelState = stateData.ModelState.Value;
            }
        }

        /// <summary>
        /// In full mode both camera values are resolved and stored. In delta mode each one changes
        /// only when it is present.
        /// </summary>
        private void ApplyCameraTransitionInternal(StateData stateData, bool applyFull)
        {
            if (applyFull)
            {
                StateData.Resolvers.CameraTransitionTime.GetStateValue(stateData, out _cameraTransitionTime);
                StateData.Resolvers.CameraTransitionOrder.GetStateValue(stateData, out _cameraTransitionOrder);

                return;
            }

            if (stateData.CameraTransitionTime.HasValue)
            {
                _cameraTransitionTime = stateData.CameraTransitionTime.Value;
            }

            if (stateData.CameraTransitionOrder.HasValue)
            {
                _cameraTransitionOrder = stateData.CameraTransitionOrder.Value;
            }
        }

        /// <summary>
        /// An empty id broadcasts the change to every view in the array. An id with no view is
        /// ignored.
        /// </summary>
        private void ApplySceneObjectChange(
            SceneObjectChangeData sceneObjectChangedata, StateData state, bool applyFull, bool syncImmediate)
        {
            if (sceneObjectChangedata.Id == Pid.Empty)
            {
                for (int i = 0; i < _sceneObjectArray.Length; i++)
                {
                    _sceneObjectArray[i].ApplyData(sceneObjectChangedata, state, applyFull, syncImmediate);
                }
            }
            else if (_sceneObjectViews.TryGetValue(sceneObjectChangedata.Id, out var sceneObjectView))
            {
                sceneObjectView.ApplyData(sceneObjectChangedata, state, applyFull, syncImmediate);
            }
        }

        /// <summary>
        /// The view is parented under the scalar root and gets the current interactivity. Callers
        /// check for the id first, since ReactiveDictionary.Add rejects a key that is already
        /// present.
        /// </summary>
        public HitPointView AddHitPoint(Pid id)
        {
            var hitPoint = _hitPointViewPool.Spawn(id, _modelManager.ScalarRoot.transform);
            hitPoint.SetInteractive(_interactive);

            _hitPointViews.Add(id, hitPoint);

            return hitPoint;
        }

        /// <summary>
        /// Does nothing for an unknown id. Otherwise the entry is removed, which notifies
        /// observers, before the view returns to the pool.
        /// </summary>
        public void RemoveHitPoint(Pid id)
        {
            if (_hitPointViews.TryGetValue(id, out var hitPoint))
            {
                _hitPointViews.Remove(id);
                _hitPointViewPool.Despawn(hitPoint);
            }
        }

        /// <summary>
        /// Builds the tree depth first. Each view is registered before its children, so the list is
        /// parent-first. Animation registration and event wiring happen after the children, so for
        /// root R with animated children A and B the lists read R, A, B and A, B, R.
        /// </summary>
        private void InitializeSceneObject(ModelManager.PidHierarchyObject pidHierarchyObject,
            SceneObjectView parentView)
        {
            var sceneObjectView = _sceneObjectViewFactory.Create(pidHierarchyObject, parentView);
            sceneObjectView.Initialize();

            _sceneObjectViews.Add(pidHierarchyObject.Id, sceneObjectView);
            _sceneObjectList.Add(sceneObjectView);

            if (pidHierarchyObject.Children != null)
            {
                for (int i = 0; i < pidHierarchyObject.Children.Count; i++)
                {
                    InitializeSceneObject(pidHierarchyObject.Children[i], sceneObjectView);
                }
            }

            if (sceneObjectView.HasAnimation)
            {
                sceneObjectView.InitializeAnimations();
                _animationRootViews.Add(sceneObjectView);
            }

            SetupObjectEvents(sceneObjectView);
        }

        /// <summary>
        /// Each handler closes over its view so the relayed args can name the sender. All
        /// subscriptions go into _sceneObjectSubs, which Cleanup clears.
        /// </summary>
        private void SetupObjectEvents(SceneObjectView view)
        {
            view.Control.Events.PointerDown
                .Subscribe(args =>
                {
                    OnObjectMouseDown(args, view);
                })
                .AddTo(_sceneObjectSubs);

            view.Control.Events.PointerUp
                .Subscribe(args =>
                {
                    OnObjectMouseUp(args, view);
                })
                .AddTo(_sceneObjectSubs);

            view.Control.Events.PointerClick
                .Subscribe(args =>
                {
                    OnObjectMouseClicked(args, view);
                })
                .AddTo(_sceneObjectSubs);

            view.Control.Events.DragSourceStart
                .Subscribe(args =>
                {
                    OnObjectDragSourceStart(args, view);
                })
                .AddTo(_sceneObjectSubs);

            view.Control.Events.DragSourceTick
                .Subscribe(args =>
                {
                    OnObjectDragSourceTick(args, view);
                })
                .AddTo(_sceneObjectSubs);

            view.Control.Events.DragSourceEnd
                .Subscribe(args =>
                {
                    OnObjectDragSourceEnd(args, view);
                })
                .AddTo(_sceneObjectSubs);

            // Any change of the view's action type is re-published through
            // ObjectHasAnyActionChanged.
            view.ActionType.Subscribe(onNext: _ =>
                {
                    RaiseObjectActionChanged(view);
                })
                .AddTo(_sceneObjectSubs);
        }

        /// <summary>
        /// Dropped while the scene is not interactive. Otherwise the event is wrapped with its
        /// sending view and published. The five handlers below follow the same pattern.
        /// </summary>
        private void OnObjectMouseDown(IMgPointerDownArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgPointerDownArgs>
            {
                Sender = view, Args = args
            };
            _objectMouseDown.OnNext(sceneObjectArgs);
        }

        private void OnObjectMouseUp(IMgPointerUpArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgPointerUpArgs>
            {
                Sender = view, Args = args
            };
            _objectMouseUp.OnNext(sceneObjectArgs);
        }

        private void OnObjectMouseClicked(IMgPointerClickArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgPointerClickArgs>
            {
                Sender = view, Args = args
            };
            _objectMouseClicked.OnNext(sceneObjectArgs);
        }

        private void OnObjectDragSourceStart(IMgDragStartArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgDragStartArgs>
            {
                Sender = view, Args = args
            };
            _objectDragSourceStart.OnNext(sceneObjectArgs);
        }

        private void OnObjectDragSourceTick(IMgDragTickArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgDragTickArgs>
            {
                Sender = view, Args = args
            };
            _objectDragSourceTick.OnNext(sceneObjectArgs);
        }

        private void OnObjectDragSourceEnd(IMgDragEndArgs args, SceneObjectView view)
        {
            if (!_interactive)
            {
                return;
            }

            var sceneObjectArgs = new SceneObjectHandlerArgs<IMgDragEndArgs>
            {
                Sender = view, Args = args
            };
            _objectDragSourceEnd.OnNext(sceneObjectArgs);
        }

        /// <summary>
        /// Public, so code outside the view subscriptions can also announce a change of action for
        /// a view.
        /// </summary>
        public void RaiseObjectActionChanged(SceneObjectView view)
        {
            _objectHasAnyActionChanged.OnNext(view);
        }

        /// <summary>
        /// Takes the reported value as is, so a later false turns the forced immediate sync back
        /// on.
        /// </summary>
        private void OnCommandCatchUpCompleted(bool value)
        {
            _clientInitialComplete = value;
        }

        /// <summary>
        /// Every view refreshes itself after the render pipeline changes.
        /// </summary>
        private void OnRenderPipelineChanged()
        {
            foreach (var sceneObjectView in _sceneObjectViews.Values)
            {
                sceneObjectView.RefreshView();
            }
        }

        /// <summary>
        /// Both convenience overloads pass their input on to the list version.
        /// </summary>
        public List<Pid> GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes overlayType)
        {
            return GetSceneObjectsForEffectClear(new List<SceneObjectChangeData.OverlayTypes> { overlayType });
        }

        public List<Pid> GetSceneObjectsForEffectClear(params SceneObjectChangeData.OverlayTypes[] overlayTypes)
        {
            return GetSceneObjectsForEffectClear(overlayTypes.ToList());
        }

        /// <summary>
        /// Walks the subtree of each free play root and collects the id of every view whose
        /// OverlayType is in the given list. Views outside the free play roots are never returned.
        /// </summary>
        public List<Pid> GetSceneObjectsForEffectClear(List<SceneObjectChangeData.OverlayTypes> overlayTypes)
        {
            var changes = new List<Pid>();

            foreach (var sceneObjectView in _freePlayRootViews)
            {
                GetSceneObjectsForEffectClearRecursively(sceneObjectView, ref changes, ref overlayTypes);
            }

            return changes;
        }

        private void GetSceneObjectsForEffectClearRecursively(
            SceneObjectView view, ref List<Pid> changes, ref List<SceneObjectChangeData.OverlayTypes> overlayTypes)
        {
            if (overlayTypes.Contains(view.OverlayType))
            {
                changes.Add(view.Id);
            }

            foreach (var child in view.Children)
            {
                GetSceneObjectsForEffectClearRecursively(child, ref changes, ref overlayTypes);
            }
        }

        /// <summary>
        /// Normal and ArTracking are aliases that share the values of Pc and Ar, so they compare
        /// equal to those members.
        /// </summary>
        public enum SceneMode
        {
            None,
            Pc,
            Vr,
            Ar,
            ReadOnly,
            FreePlay,
            Model,
            Presentation,

            // The same modes under the names the newer scene controller uses
            Normal = Pc,
            ArTracking = Ar,
        }

        /// <summary>
        /// Pairs the view that raised an event with the original event args.
        /// </summary>
        public struct SceneObjectHandlerArgs<T>
        {
            public SceneObjectView Sender;
            public T Args;
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Instantiated under the model root on every Reinitialize. The lights in its children
            /// receive the scene light intensity.
            /// </summary>
            public GameObject LightingPrefab;
        }
    }
}
