/*
 * Presents the current scene to the Teak script runtime as one object that wraps the scene
 * manager's root model, camera, sound objects and hit points, and exposes state, tool, camera and
 * input commands. Initialize must run first: it subscribes to the scene manager's reactive camera,
 * root view and two object dictionaries, so each change creates or disposes the matching Teak
 * wrapper and clears the id lookup cache. Find rebuilds that cache lazily, while the FindChild,
 * FindPath and FindAll searches walk the wrappers directly. Script calls that begin and complete
 * interactions keep per-model counters, and pointer handlers registered through
 * AttachInteractionHandler are ranked by FindBestInteractionHandler. SaveState and RestoreState
 * write and read the active state, camera, counters and handlers in one fixed order.
 */
using System;
using UnityEngine;
using ModestTree;
using ModestTree.Util;
using ModestTree.Dalrelor.Input;
using ModestTree.Dalrelor;
using Zenject;
using UniRx;
using ModestTree.Mellevo;
using ModestTree.Common;
using ModestTree.Teak.Engine;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Acts as the root transform of the Teak scene, so its transform members report identity
    /// values and reject writes, while Tick flushes the transform changes queued through
    /// RegisterChange.
    /// </summary>
    public class TeakScene : ITeakPlayerObject, ITeakTransform, IInitializable, ITeakRestorable, IDisposable, ITickable
    {
        private readonly SignalBus _signalBus;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly IAssetManager _assetManager;
        private readonly NavMeshManager _navMeshManager;
        private readonly ExplorerSceneController _explorerSceneController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly TeakThreadManager _teakThreadManager;
        private readonly TeakModel.Factory _teakModelFactory;
        private readonly TeakCamera.Factory _teakCameraFactory;
        private readonly TeakHitPoint.Factory _teakHitPointFactory;
        private readonly TeakPersistentSettings _teakPersistentSettings;
        private readonly TeakSoundObject.Factory _teakSoundObjectFactory;
        private readonly ITeakVrController _leftVrController;
        private readonly ITeakVrController _rightVrController;

        /// <summary>
        /// Holds every Rx subscription made in Initialize so that Dispose can end them all
        /// together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Caches SceneId to wrapper for Find; it is only trusted while _sceneLookupValid is true
        /// and is emptied whenever the root, camera, sound objects or hit points change.
        /// </summary>
        private readonly Dictionary<Pid, object> _sceneLookup = new Dictionary<Pid, object>();
        private readonly Dictionary<SoundObject, TeakSoundObject> _soundObjects = new Dictionary<SoundObject, TeakSoundObject>();
        private readonly Dictionary<HitPointView, TeakHitPoint> _hitPoints = new Dictionary<HitPointView, TeakHitPoint>();
        /// <summary>
        /// Reference count of running interactions per model SceneId; a key exists only while its
        /// count is at least one.
        /// </summary>
        private readonly Dictionary<Pid, int> _interactionCounters = new Dictionary<Pid, int>();
        /// <summary>
        /// Transforms that queued a change since the last Tick; it is a list, so a transform
        /// registered twice is submitted twice.
        /// </summary>
        private readonly List<ITeakTransform> _changedTransforms = new List<ITeakTransform>();
        /// <summary>
        /// Pointer interaction handlers currently attached; FindBestInteractionHandler searches
        /// only these.
        /// </summary>
        private readonly HashSet<TeakInteractionHandlerBase> _attachedInteractions = new HashSet<TeakInteractionHandlerBase>();
        private bool _sceneLookupValid;
        private TeakModel _sceneRoot;
        private TeakCamera _mainCamera;

        public TeakScene(
            SignalBus signalBus,
            SceneManager sceneManager,
            StateManager stateManager,
            IAssetManager assetManager,
            NavMeshManager navMeshManager,
            ExplorerSceneController explorerSceneController,
            ProductSceneSettings sceneSettings,
            TeakThreadManager teakThreadManager,
            TeakModel.Factory teakModelFactory,
            TeakCamera.Factory teakCameraFactory,
            TeakHitPoint.Factory teakHitPointFactory,
            TeakPersistentSettings teakPersistentSettings,
            TeakSoundObject.Factory teakSoundObjectFactory,
            [Inject(Id = "LeftTeakVrController")] ITeakVrController leftController,
            [Inject(Id = "RightTeakVrController")] ITeakVrController rightController)
        {
            _signalBus = signalBus;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _assetManager = assetManager;
            _navMeshManager = navMeshManager;
            _explorerSceneController = explorerSceneController;
            _sceneSettings = sceneSettings;
            _teakThreadManager = teakThreadManager;
            _teakModelFactory = teakModelFactory;
            _teakCameraFactory = teakCameraFactory;
            _teakHitPointFactory = teakHitPointFactory;
            _teakPersistentSettings = teakPersistentSettings;
            _teakSoundObjectFactory = teakSoundObjectFactory;
            _leftVrController = leftController;
            _rightVrController = rightController;
        }

        /// <summary>
        /// The scene has no GameObject of its own, so this is always null.
        /// </summary>
        public GameObject UnityView { get {return null; } }

        [TeakIgnore]
        public IMtCamera MainCamera => _sceneManager?.SceneCamera?.Value;
        public TeakCamera Camera => _mainCamera;
        public Vector3 CameraPosition => _sceneManager?.SceneCamera?.Value?.Position ?? Vector3.zero;
        public Quaternion CameraRotation => _sceneManager?.SceneCamera?.Value?.Rotation ?? Quaternion.identity;
        /// <summary>
        /// The scene has no id or name of its own; reading either throws.
        /// </summary>
        public Pid SceneId => throw new NotSupportedException();
        public string Name => throw new NotSupportedException();
        public bool IsVr => _sceneSettings.Project.IsVrSelected;
        public TeakModel RootModel => _sceneRoot;
        public ITeakVrController LeftVrController => _leftVrController;
        public ITeakVrController RightVrController => _rightVrController;

        [TeakIgnore]
        public void Initialize()
        {
            // Camera and root changes replace the single wrappers held in _mainCamera and
            // _sceneRoot.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(_subscriptions);
            _sceneManager.RootView.Subscribe(OnSceneRootChanged).AddTo(_subscriptions);
            // Each dictionary event maps to one wrapper operation: replace disposes the old
            // wrapper and creates a new one, add creates, remove disposes, and reset disposes all.
            _sceneManager.SoundObjectDictionary.ObserveReplace().Subscribe((args) => 
            {
                ReplaceSoundObject(args.OldValue, args.NewValue);
            }).AddTo(_subscriptions);
            _sceneManager.SoundObjectDictionary.ObserveAdd().Subscribe((args) => 
            {
                AddSoundObject(args.Value);
            }).AddTo(_subscriptions);
            _sceneManager.SoundObjectDictionary.ObserveRemove().Subscribe((args) => 
            {
                RemoveSoundObject(args.Value);
            }).AddTo(_subscriptions);
            _sceneManager.SoundObjectDictionary.ObserveReset().Subscribe((args) => 
            {
                ClearSoundObjects();
            }).AddTo(_subscriptions);
            // Entries already present are wrapped after the add subscription exists, so both
            // existing and later entries get a wrapper; an add event for a key already wrapped
            // would make Dictionary.Add throw.
            _sceneManager.SoundObjectDictionary.ForEach((args) => 
            {
                AddSoundObject(args.Value);
            });
            _sceneManager.HitPointViewDictionary.ObserveReplace().Subscribe((args) => 
            {
                ReplaceHitPoint(args.OldValue, args.NewValue);
            }).AddTo(_subscriptions);
            _sceneManager.HitPointViewDictionary.ObserveAdd().Subscribe((args) => 
            {
                AddHitPoint(args.Value);
            }).AddTo(_subscriptions);
            _sceneManager.HitPointViewDictionary.ObserveRemove().Subscribe((args) => 
            {
                RemoveHitPoint(args.Value);
            }).AddTo(_subscriptions);
            _sceneManager.HitPointViewDictionary.ObserveReset().Subscribe((args) => 
            {
                ClearHitPoints();
            }).AddTo(_subscriptions);
            // Seeds wrappers for hit points that existed before the subscriptions, in the same way
            // as the sound objects above.
            _sceneManager.HitPointViewDictionary.ForEach((args) => 
            {
                AddHitPoint(args.Value);
            });
        }

        [TeakIgnore]
        public void Tick()
        {
            // Runs once per frame through Zenject's ITickable, so transform edits made by scripts
            // during a frame are pushed out together.
            SubmitChange();
        }

        [TeakIgnore]
        public void SubmitChange()
        {
            // Each queued transform pushes its own pending change, then the queue is emptied; List
            // enumeration throws if RegisterChange adds to the list while this loop runs.
            if(_changedTransforms.Count > 0)
            {
                foreach(var trans in _changedTransforms)
                {
                    trans.SubmitChange();
                }
                _changedTransforms.Clear();
            }
        }

        public void StartAnimation()
        {
            throw new NotSupportedException();
        }

        public void StopAnimation()
        {
            throw new NotSupportedException();
        }

        [TeakIgnore]
        public void RegisterChange(ITeakTransform transform)
        {
            _changedTransforms.Add(transform);
        }

        void InvalidateSceneLookup()
        {
            _sceneLookup.Clear();
            _sceneLookupValid = false;
        }

        /// <summary>
        /// Rebuilds the cache from scratch in the order root tree, sound objects, hit points,
        /// camera; Dictionary.Add throws if two of these share a SceneId, so ids must be unique
        /// across all four groups.
        /// </summary>
        void ValidateSceneLookup()
        {
            if (_sceneLookupValid)
                return;

            if (_sceneRoot != null)
                ExpandSceneLookup(_sceneRoot);

            foreach (var soundObject in _soundObjects.Values)
                _sceneLookup.Add(soundObject.SceneId, soundObject);

            foreach (var hitPoint in _hitPoints.Values)
                _sceneLookup.Add(hitPoint.SceneId, hitPoint);

            if (_mainCamera != null)
                _sceneLookup.Add(_mainCamera.SceneId, _mainCamera);

            _sceneLookupValid = true;
        }

        /// <summary>
        /// Recursive pre-order walk that adds a model and then all of its descendants.
        /// </summary>
        void ExpandSceneLookup(TeakModel expand)
        {
            _sceneLookup.Add(expand.SceneId, expand);
            foreach (var child in expand.Children)
                ExpandSceneLookup(child);
        }

        /// <summary>
        /// The lookup is cleared before the old root is disposed, so Find never returns the
        /// disposed wrapper; a null view leaves the scene without a root model.
        /// </summary>
        void OnSceneRootChanged(SceneObjectView newValue)
        {
            InvalidateSceneLookup();

            _sceneRoot?.Dispose();
            _sceneRoot = null;
            if (newValue != null)
                _sceneRoot = _teakModelFactory.Create(this, newValue);
        }

        /// <summary>
        /// Same replacement pattern as the root: clear the cache, dispose the old camera wrapper,
        /// and create a new one only for a non-null camera.
        /// </summary>
        void OnSceneCameraChanged(IMtCamera newValue)
        {
            InvalidateSceneLookup();

            _mainCamera?.Dispose();
            _mainCamera = null;
            if (newValue != null)
                _mainCamera = _teakCameraFactory.Create(newValue);
        }

        /// <summary>
        /// Replace is remove then add, so the old key must already be wrapped and the new key must
        /// not be.
        /// </summary>
        void ReplaceSoundObject(SoundObject oldValue, SoundObject newValue)
        {
            RemoveSoundObject(oldValue);
            AddSoundObject(newValue);
        }

        /// <summary>
        /// Disposes every sound wrapper before emptying the map, then marks the lookup stale.
        /// </summary>
        void ClearSoundObjects()
        {
            foreach (var teakSound in _soundObjects.Values)
                teakSound.Dispose();
            _soundObjects.Clear();

            InvalidateSceneLookup();
        }

        void AddSoundObject(SoundObject soundObject)
        {
            var teakSound = _teakSoundObjectFactory.Create(soundObject);
            _soundObjects.Add(soundObject, teakSound);
            InvalidateSceneLookup();
        }

        /// <summary>
        /// The key must be present; the dictionary indexer throws KeyNotFoundException before
        /// anything is removed otherwise.
        /// </summary>
        void RemoveSoundObject(SoundObject soundObject)
        {
            _soundObjects[soundObject].Dispose();
            _soundObjects.Remove(soundObject);
            InvalidateSceneLookup();
        }

        /// <summary>
        /// Mirrors ReplaceSoundObject for hit points, with the same preconditions on the old and
        /// new keys.
        /// </summary>
        void ReplaceHitPoint(HitPointView oldValue, HitPointView newValue)
        {
            RemoveHitPoint(oldValue);
            AddHitPoint(newValue);
        }

        void ClearHitPoints()
        {
            foreach (var teakHitPoint in _hitPoints.Values)
                teakHitPoint.Dispose();
            _hitPoints.Clear();

            InvalidateSceneLookup();
        }

        void AddHitPoint(HitPointView hitPoint)
        {
            var teakHitPoint = _teakHitPointFactory.Create(hitPoint);
            _hitPoints.Add(hitPoint, teakHitPoint);
            InvalidateSceneLookup();
        }

        /// <summary>
        /// As with sounds, removing a view that was never wrapped throws at the indexer.
        /// </summary>
        void RemoveHitPoint(HitPointView hitPoint)
        {
            _hitPoints[hitPoint].Dispose();
            _hitPoints.Remove(hitPoint);
            InvalidateSceneLookup();
        }

        [TeakIgnore]
        public void Dispose()
        {
            ClearHitPoints();
            _sceneRoot?.Dispose();
            _mainCamera?.Dispose();
            _subscriptions.Dispose();
            _sceneLookupValid = false;
            _sceneRoot = null;
        }

        [TeakIgnore]
        public bool FindBestInteractionHandler(IMgPointerEventArgs args, TeakInteractionHandlerBase.ObjectInteractions interactionType, out TeakInteractionHandlerBase bestHandler, out ITeakTransform bestTarget)
        {
            float? bestPriority = null;
            bestHandler = null;
            bestTarget = null;
            foreach (var raycastHit in args.AllRaycastHits)
            {
                foreach (var interaction in _attachedInteractions)
                {
                    // Handlers whose InteractionTypes do not include the requested flag are
                    // skipped; a null priority means the handler does not accept this hit.
                    if (interaction.InteractionTypes.HasFlag(interactionType))
                    {
                        float? targetPriority;
                        ITeakTransform thisTarget;
                        targetPriority = interaction.CheckTargetPriority(raycastHit, out thisTarget);
                        if (targetPriority != null)
                        {
                            // Only a strictly smaller priority replaces the current best, so on a
                            // tie the first found is kept. With priorities 3, 1 and 1 in that
                            // order, 3 is taken, 1 replaces it, and the second 1 is skipped.
                            // HashSet order is not defined, so which of two tied handlers comes
                            // first is not fixed.
                            if (bestPriority != null && targetPriority >= bestPriority)
                                continue;
                            bestHandler = interaction;
                            bestTarget = thisTarget;
                            bestPriority = targetPriority;
                        }
                    }
                }
            }
            // True exactly when some handler produced a non-null priority, in which case
            // bestHandler and bestTarget are set.
            return bestPriority != null;
        }

        /// <summary>
        /// Yields the top-level scene objects in the order root model, sound objects, hit points,
        /// camera, skipping a missing root or camera.
        /// </summary>
        public IEnumerable<ITeakPlayerObject> GetChildren()
        {
            if (_sceneRoot != null)
                yield return _sceneRoot;

            foreach (var soundObject in _soundObjects.Values)
                yield return soundObject;

            foreach (var hitPoint in _hitPoints.Values)
                yield return hitPoint;

            if (_mainCamera != null)
                yield return _mainCamera;
        }

        [TeakAttribute("TeakPure")]
        public object Find(Pid sceneId)
        {
            ValidateSceneLookup();
            return _sceneLookup.TryGetValue(sceneId);
        }

        [TeakAttribute("TeakPure")]
        public T Find<T>(Pid sceneId)
        {
            // Casts the untyped result, so an object of another type throws InvalidCastException.
            return (T)Find(sceneId);
        }

        [TeakAttribute("TeakPure")]
        public object FindChild(string name)
        {
            if(name == "MainCamera")
            {
                return _mainCamera;
            }

            if(_sceneRoot != null)
            {
                foreach(var child in _sceneRoot.Children)
                {
                    if(child.Name == name)
                    {
                        return child;
                    }
                }
            }
            foreach(var soundObject in _soundObjects.Values)
            {
                if(soundObject.Name == name)
                {
                    return soundObject;
                }
            }
            foreach(var hitPoint in _hitPoints.Values)
            {
                if(hitPoint.Name == name)
                {
                    return hitPoint;
                }
            }
            return null;
        }

        [TeakAttribute("TeakPure")]
        public T FindChild<T>(string name)
        {
            return (T)FindChild(name);
        }

        [TeakAttribute("TeakPure")]
        public object FindPath(string scenePath)
        {
            if(scenePath == "MainCamera")
            {
                return _mainCamera;
            }

            foreach(var soundObject in _soundObjects.Values)
            {
                if(soundObject.Name == scenePath)
                {
                    return soundObject;
                }
            }
            foreach(var hitPoint in _hitPoints.Values)
            {
                if(hitPoint.Name == scenePath)
                {
                    return hitPoint;
                }
            }

            if(_sceneRoot != null)
            {
                TeakModel cur = _sceneRoot;
                // Walks one path fragment per level from the root; a missing fragment makes cur
                // null, and that null is what is returned.
                foreach(var fragment in PathUtil.SplitPath(scenePath))
                {
                    cur = cur.FindChild(fragment);
                    if (cur == null)
                        break;
                }
                return cur;
            }
            return null;
        }

        [TeakAttribute("TeakPure")]
        public T FindPath<T>(string scenePath)
        {
            return (T)FindPath(scenePath);
        }

        [TeakAttribute("TeakPure")]
        public List<T> FindAll<T>()
        {
            var list = new List<T>();
            foreach(var child in GetChildren())
            {
                ExpandFindAll(list, child);
            }
            return list;
        }

        /// <summary>
        /// Pre-order walk: the current object is added before its children, so a parent always
        /// precedes its descendants in the list.
        /// </summary>
        static void ExpandFindAll<T>(List<T> list, ITeakPlayerObject cur)
        {
            if(cur is T)
            {
                var typed = (T)cur;
                list.Add(typed);
            }
            foreach(var child in cur.GetChildren())
            {
                ExpandFindAll(list, child);
            }
        }

        /// <summary>
        /// Always throws; no asset is loaded through this call.
        /// </summary>
        public object Load<T>(Guid assetKey)
        {
            throw Assert.CreateException("asset loading not implemented yet.. use the asset key.");
        }

        /// <summary>
        /// Counts only listable states, while AllStateCount counts every state the manager holds.
        /// </summary>
        [TeakAttribute("TeakPure")]
        public int StateCount => _stateManager.ListableStatesIds.Count;

        [TeakAttribute("TeakPure")]
        public int AllStateCount => _stateManager.StateCount;

        [TeakAttribute("TeakPure")]
        [Obsolete("states can be non-listable, use StateId-based alternative CurrentStateId")]
        public int CurrentStateIndex
        {
            // The setter indexes the listable ids, so an index outside 0 to StateCount minus 1
            // fails at the indexer. The getter returns the active state's position among listable
            // ids, using the same indexing as StateCount.
            set { _stateManager.SetState(_stateManager.ListableStatesIds[value], false, false); }
            get { return _stateManager.ListableStatesIds.IndexOf(_stateManager.ActiveState.Id); }
        }

        [TeakAttribute("TeakPure")]
        [Obsolete("Guids for state IDs have been deprecated, use ActiveStateId instead for StateId based values")]
        public Guid CurrentStateId
        {
            // Converts between Guid and StateId in both directions and otherwise behaves like
            // ActiveStateId.
            set { _stateManager.SetState((StateId)value, false, false); }
            get { return (Guid)_stateManager.ActiveState.Id; }
        }

        [TeakAttribute("TeakPure")]
        public StateId ActiveStateId
        {
            // Every setter here passes false for both flags to SetState.
            set { _stateManager.SetState(value, false, false); }
            get { return _stateManager.ActiveState.Id; }
        }

        /// <summary>
        /// With four listable states, indices run from 0 to 3, so this is true at 0 and IsLastState
        /// is true at 3.
        /// </summary>
        [TeakAttribute("TeakPure")]
        public bool IsFirstState => CurrentStateIndex == 0;

        /// <summary>
        /// These two compare against the full StateIds list instead of the listable ids, so
        /// non-listable states count toward first and last.
        /// </summary>
        [TeakAttribute("TeakPure")]
        public bool IsFirstAllStates => _stateManager.StateIds.IndexOf(ActiveStateId) == 0;

        [TeakAttribute("TeakPure")]
        public bool IsLastState => CurrentStateIndex == _stateManager.ListableStatesIds.Count - 1;

        [TeakAttribute("TeakPure")]
        public bool IsLastAllStates => _stateManager.StateIds.IndexOf(ActiveStateId) == _stateManager.StateCount - 1;

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForClick([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks, params TeakModel[] targets)
        {
            // The five pointer waits differ only in the interaction flags, the missed-click flag
            // and the final argument passed to the shared helper.
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, targets, TeakInteractionHandlerBase.ObjectInteractions.Click, captureMissedClicks, false, false, null, 1);
        }

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForMouseDown([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks, params TeakModel[] targets)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, targets, TeakInteractionHandlerBase.ObjectInteractions.MouseDown, captureMissedClicks, false, false, null, 1);
        }

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForMouseUp([TeakAutoParameter] TeakFork fork, params TeakModel[] targets)
        {
            // Unlike the other waits, this one always passes true for capturing missed clicks and
            // gives the caller no choice.
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, targets, TeakInteractionHandlerBase.ObjectInteractions.MouseUp, true, false, false, null, 0);
        }

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForDragStart([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks, [TeakAttribute("Default", true)] bool startDragImmediately, params TeakModel[] targets)
        {
            // Passes ClickEnd and DragStart together as one flag set, along with the caller's
            // choice of starting the drag immediately.
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, targets, (TeakInteractionHandlerBase.ObjectInteractions.ClickEnd | TeakInteractionHandlerBase.ObjectInteractions.DragStart), captureMissedClicks, false, false, startDragImmediately, 1);
        }

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForDragEnd([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks, params TeakModel[] targets)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, targets, TeakInteractionHandlerBase.ObjectInteractions.DragEnd, captureMissedClicks, false, false, null, 0);
        }

        [TeakCoroutine]
        [TeakType("TeakModel")]
        public ITeakAwaitable WaitForAnyClick([TeakAutoParameter] TeakFork fork)
        {
            // When the VM skips user input, no click is awaited. If animations are skipped too,
            // the wait completes at once; otherwise it lasts for the persistent skipped-input
            // delay. Both of those paths give a null result.
            if(fork.Vm.IsIgnoringUserInput)
            {
                if(fork.Vm.IsIgnoringAnimations)
                {
                    return TeakAwaitable.FromResult(null);
                }
                else
                {
                    return TeakStaticHelper.Instance.WaitForSecondsHandlerFactory.Create(
                        new WaitForSecondsHandler.Args
                        {
                            TotalSeconds = _teakPersistentSettings.SkippedInputDelay.TotalSeconds,
                            Result = null
                        });
                }
            }
            else
            {
                // With input enabled, it waits for a click on anything because CaptureAnyClick is
                // set and no targets are given.
                return TeakStaticHelper.Instance.PointerInteractionHandlerFactory.Create(
                    new PointerInteractionHandler.Args
                    {
                        CaptureAnyClick = true,
                        InteractionTypes = TeakInteractionHandlerBase.ObjectInteractions.Click
                    });
            }
        }

        [TeakCoroutine]
        [TeakType("KeyCode")]
        public ITeakAwaitable WaitForKey([TeakAutoParameter] TeakFork fork, params KeyCode[] keys)
        {
            // At least one key is required because keys[0] is the result reported when input is
            // skipped.
            Assert.That(keys != null && keys.Length >= 1, "no keys specified in call to WaitForKey");
            if(fork.Vm.IsIgnoringUserInput)
            {
                if(fork.Vm.IsIgnoringAnimations)
                {
                    return TeakAwaitable.FromResult(keys[0]);
                }
                else
                {
                    return TeakStaticHelper.Instance.WaitForSecondsHandlerFactory.Create(
                        new WaitForSecondsHandler.Args
                        {
                            TotalSeconds = _teakPersistentSettings.SkippedInputDelay.TotalSeconds,
                            Result = keys[0]
                        });
                }
            }
            else
            {
                // Converts each Unity KeyCode to the input layer's key type before the handler
                // waits for any of them.
                return TeakStaticHelper.Instance.WaitForKeyHandlerFactory.Create(
                    new WaitForKeyHandler.Args
                    {
                        Fork = fork,
                        Targets = Array.ConvertAll(keys, key => key.ToMgKeys())
                    });
            }
        }

        [TeakCoroutine]
        [TeakType("KeyCode")]
        public ITeakAwaitable WaitForAnyKey([TeakAutoParameter] TeakFork fork)
        {
            if(fork.Vm.IsIgnoringUserInput)
            {
                if(fork.Vm.IsIgnoringAnimations)
                {
                    // When input is skipped, Space is reported as the pressed key, at once or
                    // after the skipped-input delay.
                    return TeakAwaitable.FromResult(KeyCode.Space);
                }
                else
                {
                    return TeakStaticHelper.Instance.WaitForSecondsHandlerFactory.Create(
                        new WaitForSecondsHandler.Args
                        {
                            TotalSeconds = _teakPersistentSettings.SkippedInputDelay.TotalSeconds,
                            Result = KeyCode.Space
                        });
                }
            }
            else
            {
                // Passing no Targets makes this a wait for any key rather than a specific set.
                return TeakStaticHelper.Instance.WaitForKeyHandlerFactory.Create(
                    new WaitForKeyHandler.Args
                    {
                        Fork = fork
                    });
            }
        }

        public bool IsAnyAnimationPlaying
        {
            get
            {
                // True as soon as one animation root's animator is not paused; with no animation
                // roots it is false.
                foreach(var rootView in _sceneManager.AnimationRootViews)
                {
                    if(!rootView.Animator.IsPaused.Value)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        [TeakCoroutine]
        [TeakAttribute("Decorator", "Gizmos")]
        public ITeakAwaitable PlayAudio([TeakAutoParameter] TeakFork fork, [TeakAttribute("Position")] [TeakHint("Default", "Scene.CameraPosition")] Vector3 position, [TeakAttribute("Default", false)] bool loop, Guid assetKey)
        {
            // Plays the asset at the given position with identity rotation; the null argument is
            // passed to the helper unchanged.
            return TeakStaticHelper.Instance.
                CreateScriptedAudioHandler(fork, assetKey, null, position, Quaternion.identity, loop);
        }

        [TeakCoroutine]
        public async Task<TeakSoundObject> CreateNewSoundObject([TeakAutoParameter] CancellationToken cancel)
        {
            // Creates the sound object through the state manager rather than directly, so the
            // object only exists here once the Initialize subscription has wrapped the new view.
            var id = SoundObjectDataHelper.ConvertIdToPid(Guid.NewGuid());
            var newSoundObject = new SoundObjectData();
            newSoundObject.Id = id;
            _stateManager.ApplyChange(newSoundObject);
            // Polls until a view with the new id is in _soundObjects or the token is cancelled;
            // cancellation then throws OperationCanceledException on the next line instead of
            // returning.
            await Awaiters.Until(() => 
            {
                if(cancel.IsCancellationRequested)
                {
                    return true;
                }
                foreach(var item in _soundObjects)
                {
                    if(item.Key.Id == id)
                    {
                        return true;
                    }
                }
                return false;
            });
            cancel.ThrowIfCancellationRequested();
            // Single requires exactly one view with the new id; since ids come from a fresh Guid,
            // a second match would throw.
            var newView = _soundObjects.Keys.Single(
                (view) => 
                {
                    return view.Id == id;
                }
            );
            return _soundObjects[newView];
        }

        [TeakCoroutine]
        public async Task<TeakHitPoint> CreateNewHitPoint([TeakAutoParameter] CancellationToken cancel)
        {
            // Same create-then-wait flow as CreateNewSoundObject, except the built-in hit point
            // template is applied to the change data before it is submitted.
            var hitPointData = new HitPointChangeData();
            var newHitPointId = HitPointDataHelper.ConvertIdToPid(Guid.NewGuid());
            hitPointData.Id = newHitPointId;
            HitPointDataHelper.ApplyTemplateDataToHitPointChangeData(DefaultTemplates.BuiltInHitPoint, hitPointData);
            _stateManager.ApplyChange(hitPointData);
            await Awaiters.Until(() => 
            {
                if(cancel.IsCancellationRequested)
                {
                    return true;
                }
                foreach(var item in _hitPoints)
                {
                    if(item.Key.Id == newHitPointId)
                    {
                        return true;
                    }
                }
                return false;
            });
            cancel.ThrowIfCancellationRequested();
            var newView = _hitPoints.Keys.Single(
                (view) => 
                {
                    return view.Id == newHitPointId;
                }
            );
            return _hitPoints[newView];
        }

        [TeakIgnore]
        public void SaveState(TeakStateBuffer buffer)
        {
            var data = new StateData();
            data.Apply(_stateManager.ActiveState);
            buffer.WriteInstance(data);
            buffer.WriteInstance(_mainCamera);
            buffer.Write(_interactionCounters.Count);
            foreach(var counterEntry in _interactionCounters)
            {
                buffer.WriteInstance(counterEntry.Key);
                buffer.Write(counterEntry.Value);
            }
            buffer.Write(_attachedInteractions.Count);
            foreach(var interaction in _attachedInteractions)
            {
                buffer.WriteInstance(interaction);
            }
        }

        [TeakIgnore]
        public void RestoreState(TeakStateBuffer buffer)
        {
            var data = buffer.ReadInstance<StateData>();
            // Passes true here, while ApplyStateData passes false for the same call.
            _stateManager.ApplyChange(data, true);
            _mainCamera = buffer.ReadInstance<TeakCamera>();
            // Collects ids from the counters before and after the restore. A view whose counter
            // disappears and a view that gains one both appear in the set, so each gets a refresh
            // signal. The pooled set is returned to the pool at the end.
            var pidSet = HashSetPool<Pid>.Instance.Spawn();
            foreach(var key in _interactionCounters.Keys)
            {
                pidSet.Add(key);
            }
            _interactionCounters.Clear();
            _attachedInteractions.Clear();
            {
                // Each block is scoped so that len and i can be reused for the counter and handler
                // sections.
                int len = buffer.ReadInt32();
                for(int i = 0; i < len; i++)
                {
                    var key = buffer.ReadInstance<Pid>();
                    var value = buffer.ReadInt32();
                    pidSet.Add(key);
                    _interactionCounters.Add(key, value);
                }
            }
            {
                int len = buffer.ReadInt32();
                for(int i = 0; i < len; i++)
                {
                    var interaction = buffer.ReadInstance<TeakInteractionHandlerBase>();
                    _attachedInteractions.Add(interaction);
                }
            }
            foreach(var pid in pidSet)
            {
                var view = _sceneManager.GetSceneObjectView(pid);
                _sceneManager.RaiseObjectActionChanged(view);  // fire a signal for any interactable in this view so it updates itself based on the new interaction counters
            }
            HashSetPool<Pid>.Instance.Despawn(pidSet);
        }

        /// <summary>
        /// Transform members make the scene an identity root: reads give zero position, identity
        /// rotation and identity matrices, and every setter throws.
        /// </summary>
        [TeakIgnore]
        public Transform UnityTransform => null;
        [TeakIgnore]
        public ITeakTransform Parent => null;
        [TeakIgnore]
        public Matrix4x4 GlobalToLocal => Matrix4x4.identity;
        [TeakIgnore]
        public Matrix4x4 LocalToGlobal => Matrix4x4.identity;
        [TeakIgnore]
        public Vector3 Position {get{return Vector3.zero; } set{ throw new NotSupportedException();}}
        [TeakIgnore]
        public Quaternion Rotation {get{return Quaternion.identity; } set{ throw new NotSupportedException();}}
        [TeakIgnore]
        public Vector3 LocalPosition {get{return Vector3.zero; } set{ throw new NotSupportedException();}}
        [TeakIgnore]
        public Quaternion LocalRotation {get{return Quaternion.identity; } set{ throw new NotSupportedException();}}
        [TeakIgnore]
        public bool IsSelected { get { return false; } set { throw new NotSupportedException(); } }
        [TeakIgnore]
        public void SetWorld(Vector3 position, Quaternion rotation)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each model submits its pending change before its id is collected, so the nav mesh update
        /// sees current transforms; all ids go to the manager in one call.
        /// </summary>
        public void UpdateNavMesh(params TeakModel[] models)
        {
            var pidArr = new Pid[models.Length];
            for(int i = 0; i < models.Length; i++)
            {
                models[i].SubmitChange();
                pidArr[i] = models[i].SceneId;
            }
            _navMeshManager.UpdateNavMeshes(pidArr);
        }

        /// <summary>
        /// The persistent settings are updated only when asked, but the play mode of the root
        /// fork's VM is always set. For example, animationsEnabled false with userInputEnabled true
        /// gives only SkipAnimations.
        /// </summary>
        public void SetExecutionMode(bool animationsEnabled, bool userInputEnabled, bool makePersistent)
        {
            if(makePersistent)
            {
                _teakPersistentSettings.AnimationsEnabled = animationsEnabled;
                _teakPersistentSettings.UserInputEnabled = userInputEnabled;
            }
            var playModes = TeakVm.PlayModes.None;
            if(!animationsEnabled)
                playModes |= TeakVm.PlayModes.SkipAnimations;
            if(!userInputEnabled)
                playModes |= TeakVm.PlayModes.SkipUserInput;
            _teakThreadManager.RootFork.Vm.PlayMode = playModes;
        }

        public void SetSkippedInputDelay(float seconds, bool makePersistent)
        {
            if(makePersistent)
            {
                // Seconds are stored as a TimeSpan; the WaitFor methods read TotalSeconds from it
                // when input is skipped.
                _teakPersistentSettings.SkippedInputDelay = TimeSpan.FromSeconds(seconds);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public void SetHighlightsEnabled(bool enabled, bool makePersistent)
        {
            if(makePersistent)
            {
                _teakPersistentSettings.HighlightsEnabled = enabled;
            }
            // The scene manager is updated whether or not the setting is persisted.
            _sceneManager.SetHighlightsEnabled(enabled);
        }

        public void GotoState(int index)
        {
            // Goes through the listable index setter, so the index counts only listable states.
            CurrentStateIndex = index;
        }

        [Obsolete("Use GotoStateId(StateId id) instead.")]
        public void GotoStateId(Guid id)
        {
            ActiveStateId = (StateId)id;
        }

        public void GotoStateId(StateId id)
        {
            ActiveStateId = id;
        }

        [Obsolete("its not an interaction mode, its a tool. use SetTeakTool() instead.")]
        public void SetTeakInteractionMode()
        {

        }

        /// <summary>
        /// Each tool setter fires one ChangeToolSignal carrying its tool type; nothing else happens
        /// here.
        /// </summary>
        public void SetBeaconTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Beacon));
        }

        [Obsolete("the Teak tool has been removed so this and SetTeakInteractionMode is no longer needed")]
        public void SetTeakTool()
        {

        }

        public void SetClearEffectTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.ClearEffect));
        }

        public void SetColorTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Color));
        }

        public void SetDrawTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Draw));
        }

        public void SetGlowTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Glow));
        }

        public void SetGrabTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Grab));
        }

        public void SetGroupTeleportTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.GroupTeleport));
        }

        public void SetHighlightTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Highlight));
        }

        public void SetInteractTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Interact));
        }

        public void SetLaserPointerTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.LaserPointer));
        }

        public void SetScreenshotTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Screenshot));
        }

        public void SetStateTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.StateTool));
        }

        public void SetVisibilityTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.Visibility));
        }

        public void SetXRayTool()
        {
            _signalBus.Fire(new ChangeToolSignal(Tool.ToolType.XRay));
        }

        public void ExitApplication([TeakAttribute("Default", true)] bool promptForConfirm)
        {
            _signalBus.Fire(new QuitSignal(promptForConfirm));
        }

        public void ReturnToMenu()
        {
            // The third argument is the validity of the scene settings' deep link; the first two
            // are fixed.
            _signalBus.Fire(new LoadFrontendSignal(false, true, _sceneSettings.DeepLink.Valid));
        }

        public void PreviousState()
        {
            // Navigation and the GetState family forward to the state manager without added
            // checks.
            _stateManager.PreviousState();
        }

        public void NextState()
        {
            _stateManager.NextState();
        }

        public void FirstState()
        {
            _stateManager.FirstState();
        }

        public void FirstAllStates()
        {
            _stateManager.FirstAllStates();
        }

        public void LastState()
        {
            _stateManager.LastState();
        }

        public void LastAllStates()
        {
            _stateManager.LastAllStates();
        }

        [Obsolete("Use GetState(StateId stateId) instead")]
        public StateData GetState(Guid stateId)
        {
            return _stateManager.GetState((StateId)stateId);
        }

        public StateData GetState(StateId stateId)
        {
            return _stateManager.GetState(stateId);
        }

        public StateData GetStateWithTag(string stateTag)
        {
            return _stateManager.GetState(stateTag);
        }

        public StateData GetNextState()
        {
            return _stateManager.GetNextState();
        }

        public StateData GetPreviousState()
        {
            return _stateManager.GetPreviousState();
        }

        public void ApplyStateData(StateData stateData)
        {
            // Applies the given data through the state manager with the flag false.
            _stateManager.ApplyChange(stateData, false);
        }

        public void SwitchLesson(Guid assetKey)
        {
            var key = (SourceKey)assetKey;
            // Asserts that the key resolves to a source before the load signal is fired.
            Assert.That(_assetManager.FindSource(key) != null, "lesson key not found when switching lesson");

            _signalBus.Fire(new LoadLessonSignal(key));
        }

        [TeakIgnore]
        public void AttachInteractionHandler(TeakInteractionHandlerBase interaction)
        {
            // HashSet.Add and Remove report success, so attaching the same handler twice, or
            // detaching one not attached, fails the assertion.
            Assert.That(_attachedInteractions.Add(interaction), "interaction already attached");
        }

        [TeakIgnore]
        public void DetatchInteractionHandler(TeakInteractionHandlerBase interaction)
        {
            Assert.That(_attachedInteractions.Remove(interaction), "interaction not attached");
        }

        public void BeginInteraction(ITeakTransform[] models, bool recursive)
        {
            foreach(var model in models)
            {
                BeginInteraction(model, recursive);
            }
        }

        /// <summary>
        /// Walks from the given transform up through its parents and returns the nearest TeakModel,
        /// including the transform itself, or null if none is found.
        /// </summary>
        TeakModel GetInteractionModel(ITeakTransform model)
        {
            TeakModel teakModel = null;
            for(var cur = model; cur != null && teakModel == null; cur = cur.Parent)
            {
                teakModel = cur as TeakModel;
            }
            return teakModel;
        }

        /// <summary>
        /// Counts per model: only the first begin, going from 0 to 1, raises the object action
        /// changed signal. Later begins just increase the count. With recursive set, every
        /// descendant model is counted as well.
        /// </summary>
        public void BeginInteraction(ITeakTransform model, bool recursive)
        {
            var teakModel = GetInteractionModel(model);
            if (teakModel == null)
                return;
            if (_interactionCounters.ContainsKey(teakModel.SceneId))
            {
                _interactionCounters[teakModel.SceneId] += 1;
            }
            else
            {
                _interactionCounters[teakModel.SceneId] = 1;
                _sceneManager.RaiseObjectActionChanged(teakModel.ExplorerView);
            }
            if(recursive)
            {
                foreach(var child in teakModel.Children)
                {
                    BeginInteraction(child, true);
                }
            }
        }

        public void CompleteInteraction(ITeakTransform[] models, bool recursive)
        {
            foreach(var model in models)
            {
                CompleteInteraction(model, recursive);
            }
        }

        /// <summary>
        /// Only the final complete, going from 1 to 0, removes the key and raises the signal. Begin
        /// twice and complete once leaves a count of 1 and raises nothing. A model with no counter
        /// is left alone, but its children are still visited when recursive.
        /// </summary>
        public void CompleteInteraction(ITeakTransform model, bool recursive)
        {
            var teakModel = GetInteractionModel(model);
            if (teakModel == null)
                return;
            if (_interactionCounters.ContainsKey(teakModel.SceneId))
            {
                if (_interactionCounters[teakModel.SceneId] == 1)
                {
                    _interactionCounters.Remove(teakModel.SceneId);
                    _sceneManager.RaiseObjectActionChanged(teakModel.ExplorerView);
                }
                else
                {
                    _interactionCounters[teakModel.SceneId] -= 1;
                }
            }
            if(recursive)
            {
                foreach(var child in teakModel.Children)
                {
                    CompleteInteraction(child, true);
                }
            }
        }

        /// <summary>
        /// Active means at least one begin has not yet been matched by a complete.
        /// </summary>
        public bool IsInteractionActive(SceneObjectView view)
        {
            return _interactionCounters.ContainsKey(view.Id);
        }

        public bool IsInteractionActive(TeakModel model)
        {
            return _interactionCounters.ContainsKey(model.SceneId);
        }

        public void SetFixedCamera()
        {
            // Copies the current camera pose into the player camera's fixed pose before switching,
            // so the fixed view starts where the camera is; _mainCamera must be non-null here.
            var playerCamera = _mainCamera.MtCamera as PlayerCamera;
            if(playerCamera != null)
            {
                playerCamera.FixedPosition = _mainCamera.Position;
                playerCamera.FixedRotation = _mainCamera.Rotation;
            }
            _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.Fixed);
        }

        public void SetFreeFlightCamera()
        {
            // Chooses the control scheme by input device: mouse first, then touch, and Fixed when
            // neither is available.
            if(MtInput.MousePresent)
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.Rigged2);
            }
            else if(UnityPlatformHelper.IsTouchSupported)
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.Touch2);
            }
            else
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.Fixed);
            }
        }

        public void SetFirstPersonCamera()
        {
            // Uses the same mouse, then touch, then Fixed order as the free-flight camera, with
            // the first-person camera types.
            if(MtInput.MousePresent)
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.RiggedFp);
            }
            else if(UnityPlatformHelper.IsTouchSupported)
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.TouchFp);
            }
            else
            {
                _explorerSceneController.SetActiveCameraType(CameraSettingsData.CameraType.Fixed);
            }
        }

        public override string ToString()
        {
            return "TeakScene";
        }

        [TeakIgnore, Preserve]
        public void PreserveHack()
        {
            Find<TeakModel>(default(Pid));
            FindChild<TeakModel>("");
            FindPath<TeakModel>("");
            FindAll<TeakModel>();

            Find<TeakSoundObject>(default(Pid));
            FindChild<TeakSoundObject>("");
            FindPath<TeakSoundObject>("");
            FindAll<TeakSoundObject>();

            Find<TeakHitPoint>(default(Pid));
            FindChild<TeakHitPoint>("");
            FindPath<TeakHitPoint>("");
            FindAll<TeakHitPoint>();
        }
    }
}
