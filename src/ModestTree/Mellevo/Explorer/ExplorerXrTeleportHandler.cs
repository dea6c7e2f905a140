/*
 * Places teleport targets in an XR scene and keeps them in step with the state manager.
 * Reinitialize builds one teleport point per published state from a prefab. It also subscribes
 * each scene object view, so that teleportable objects get a TeleportationArea. Teleporting to a
 * point's anchor sets that point's state, while a state change coming from elsewhere can force the
 * player onto the state's point. Points are shown only for the previous, current and next states,
 * and only while the teleport select input is held. Snap turning is paused during teleport aiming,
 * and the hovered point's title is turned toward the camera every tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerXrTeleportHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly ExplorerXrControllerHandler _xrController;
        private readonly SnapTurnProvider _snapTurnProvider;
        private readonly Util.AsyncProcessor _asyncProcessor;
        private readonly XrMenuHandler _xrMenuHandler;
        private readonly ExplorerXrManager _xrManager;
        private readonly IInstantiator _instantiator;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly Settings _settings;
        private readonly Util.IMtCamera _camera;

        /// <summary>
        /// Holds one TeleportationArea per view that is currently teleportable; entries are added
        /// and destroyed only in OnSceneObjectIsTeleportableChanged.
        /// </summary>
        private readonly Dictionary<SceneObjectView, TeleportationArea> _teleportAreas = new();
        /// <summary>
        /// Keyed by state Id; OnStateChanged indexes it directly, so any active, previous or next
        /// state without a point throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, TeleportPoint> _teleportPoints = new();
        /// <summary>
        /// Holds points in hover order: index 0 is the only point whose title is shown and rotated,
        /// and later entries wait until earlier ones exit.
        /// </summary>
        private readonly List<TeleportPoint> _hoveredPoints = new();

        /// <summary>
        /// These three points are the only ones UpdateTeleportPointVisiblity can ever show.
        /// </summary>
        private TeleportPoint _previousTeleportPoint;
        private TeleportPoint _currentTeleportPoint;
        private TeleportPoint _nextTeleportPoint;
        
        /// <summary>
        /// Holds the views' teleportable subscriptions; it is flushed at the start of each
        /// Reinitialize so that repeated calls do not stack handlers.
        /// </summary>
        private readonly DisposeGroup _teleportSubscriptions = new();

        /// <summary>
        /// Stays false until the first Reinitialize; before that, OnStateChanged only clears the
        /// current point.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Is true only while OnTeleportingToPoint calls SetState, so a state change caused by the
        /// user's own teleport does not trigger a second, forced teleport.
        /// </summary>
        private bool _isTeleportDrivenStateChange;
        private bool _isTeleportInteractorActive;
        private bool _isThumbStickActive;
        /// <summary>
        /// Records whether this handler last switched snap turning on, so the enable and disable
        /// branches fire only on a transition.
        /// </summary>
        private bool _turnEnabled;

        [Inject]
        public ExplorerXrTeleportHandler(ExplorerXrControllerHandler xrController, SnapTurnProvider snapTurnProvider, Util.AsyncProcessor asyncProcessor, XrMenuHandler xrMenuHandler, ExplorerXrManager xrManager, IInstantiator instantiator,
            SceneManager sceneManager, StateManager stateManager, Settings settings, Util.IMtCamera camera)
        {
            _xrController = xrController;
            _snapTurnProvider = snapTurnProvider;
            _asyncProcessor = asyncProcessor;
            _xrMenuHandler = xrMenuHandler;
            _xrManager = xrManager;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _settings = settings;
            _camera = camera;
        }

        public void Initialize()
        {
            // The first state change that carries state data places the rig at that state's
            // teleport pose, and First ends this subscription afterwards.
            _stateManager.ActiveStateChangedStream
                .Where(args => args.StateData != null)
                .First()
                .Subscribe(OnStateInitialized)
                .AddTo(this);

            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged)
                .AddTo(this);
            
            // The select action's started and canceled events mark when the teleport input is
            // pressed and released.
            _xrController.TeleportInteractor.selectInput.inputActionReferencePerformed.action.started += OnTeleportInteractorStarted;
            _xrController.TeleportInteractor.selectInput.inputActionReferencePerformed.action.canceled += OnTeleportInteractorEnded;

            _xrController.IsLeftControllerThumbStickActive
                .Subscribe(OnLeftThumbStickActive)
                .AddTo(this);
        }

        public override void Dispose()
        {
            _hoveredPoints.Clear();
            _teleportSubscriptions.Flush();

            // Turning was switched off in OnTeleportInteractorStarted, so it is turned back on if
            // the handler is disposed mid-aim.
            if (_isTeleportInteractorActive && _snapTurnProvider != null)
            {
                _snapTurnProvider.enableTurnLeftRight = true;
                _snapTurnProvider.enableTurnAround = true;
            }

            foreach (var area in _teleportAreas.Values)
            {
                UnityEngine.Object.Destroy(area);
            }

            foreach (var point in _teleportPoints.Values)
            {
                if (point.Transform.TryGetComponent(out TeleportationAnchor anchor))
                {
                    anchor.teleporting.RemoveListener(args => OnTeleportingToPoint(args, point));
                    anchor.hoverEntered.RemoveListener(args => OnTeleportPointHoverEntered(args, point));
                    anchor.hoverExited.RemoveListener(args => OnTeleportPointHoverExited(args, point));
                }

                // Destroying the point's game object also removes its anchor and view.
                UnityEngine.Object.Destroy(point.Transform.gameObject);
            }
            
            _teleportAreas.Clear();
            _teleportPoints.Clear();
            
            _xrController.TeleportInteractor.selectInput.inputActionReferencePerformed.action.started -= OnTeleportInteractorStarted;
            _xrController.TeleportInteractor.selectInput.inputActionReferencePerformed.action.canceled -= OnTeleportInteractorEnded;

            // The base class disposes the subscriptions that Initialize added with AddTo(this).
            base.Dispose();
        }

        public void Reinitialize(PublishData publishData)
        {
            _teleportSubscriptions.Flush();
            
            // Each view's teleportable flag adds or removes its TeleportationArea.
            foreach (var view in _sceneManager.SceneObjectViews)
            {
                view.IsTeleportableChangedStream
                    .Subscribe(value => OnSceneObjectIsTeleportableChanged(view, value))
                    .AddTo(_teleportSubscriptions);
            }
            
            // Each state Id must not already be in _teleportPoints, because
            // SetupStateTeleportPoint adds it with Dictionary.Add, which throws on a duplicate
            // key.
            foreach (var state in publishData.States)
            {
                SetupStateTeleportPoint(state);
            }

            // New points start inactive; this call shows those that qualify if the teleport input
            // is already held.
            UpdateTeleportPointVisiblity();
            _initialized = true;
        }

        public void Tick()
        {
            if (_hoveredPoints.Count > 0)
            {
                RotateTitleTextToFaceUser(_hoveredPoints[0]);
            }
        }

        /// <summary>
        /// The look direction runs from the title anchor to the camera, and only its yaw is kept,
        /// so the text stays upright. For example, with the camera directly along +x from the
        /// anchor, the yaw is 90°.
        /// </summary>
        private void RotateTitleTextToFaceUser(TeleportPoint point)
        {
            var deltaRotation = Quaternion.LookRotation(_camera.GameObject.transform.position -
                                                       point.View.TitleAnchor.position,
                Vector3.up);

            point.View.TitleAnchor.rotation = Quaternion.Euler(0f, deltaRotation.eulerAngles.y, 0f);
        }

        /// <summary>
        /// While teleport is held, snap turns are disabled, _turnEnabled is cleared and the
        /// qualifying points appear.
        /// </summary>
        private void OnTeleportInteractorStarted(InputAction.CallbackContext context)
        {
            _isTeleportInteractorActive = true;
            _snapTurnProvider.enableTurnLeftRight = false;
            _snapTurnProvider.enableTurnAround = false;
            _turnEnabled = false;
            UpdateTeleportPointVisiblity();
        }

        private void OnTeleportInteractorEnded(InputAction.CallbackContext context)
        {
            // The reset is deferred through the async processor rather than done inside the input
            // callback.
            _asyncProcessor.Process(UpdateTeleportVisibilityDelayed());
        }

        /// <summary>
        /// Turning comes back on only when it is off and neither teleport nor the thumbstick is
        /// active. It goes off only when it is on and both are active. For example, with teleport
        /// held, releasing the stick leaves turning off, because the first branch needs teleport to
        /// be inactive.
        /// </summary>
        private void OnLeftThumbStickActive(bool value)
        {
            _isThumbStickActive = value;
            if (!_turnEnabled && !_isTeleportInteractorActive && !_isThumbStickActive)
            {
                _snapTurnProvider.enableTurnLeftRight = true;
                _snapTurnProvider.enableTurnAround = true;
                _turnEnabled = true;
            }
            else if (_turnEnabled && _isTeleportInteractorActive && _isThumbStickActive)
            {
                _snapTurnProvider.enableTurnLeftRight = false;
                _snapTurnProvider.enableTurnAround = false;
                _turnEnabled = false;
            }
        }

        private async Task UpdateTeleportVisibilityDelayed()
        {
            // The active flag clears only after this await, so the points stay visible through the
            // frame in which the select was canceled.
            await Awaiters.NextFrame;

            _isTeleportInteractorActive = false;
            UpdateTeleportPointVisiblity();
            
            // After a teleport, the open menu is moved to the camera's new pose.
            if (_xrMenuHandler.IsShowing)
            {
                var cameraTransform = _xrManager.Camera.transform;
                _xrMenuHandler.RepositionMenu(false, cameraTransform.position, cameraTransform.rotation);
            }
            
            // If the thumbstick is still held, turning stays off until
            // OnLeftThumbStickActive(false) turns it back on.
            if (!_turnEnabled && !_isThumbStickActive)
            {
                _snapTurnProvider.enableTurnLeftRight = true;
                _snapTurnProvider.enableTurnAround = true;
                _turnEnabled = true;
            }
        }

        private void OnSceneObjectIsTeleportableChanged(SceneObjectView view, bool value)
        {
            // A view reported as teleportable twice still gets one area; a view turning
            // non-teleportable without an area is ignored.
            if (value && !_teleportAreas.ContainsKey(view))
            {
                var area = view.GameObject.AddComponent<TeleportationArea>();
                // The area's default colliders are replaced by the view's colliders.
                area.colliders.Clear();
                area.colliders.AddRange(view.Colliders);
                // Only interactors on the "Teleport" interaction layer can target this area.
                area.interactionLayers = InteractionLayerMask.GetMask("Teleport");
                area.matchDirectionalInput = true;
                _teleportAreas.Add(view, area);
            }
            else if (!value && _teleportAreas.TryGetValue(view, out var area))
            {
                UnityEngine.Object.Destroy(area);
                _teleportAreas.Remove(view);
            }
        }
        
        private void SetupStateTeleportPoint(StateData state)
        {
            var point = new TeleportPoint();
            point.StateId = state.Id;

            // The prefab must carry TeleportPointView and TeleportationAnchor; otherwise
            // GetComponent returns null and the later member access throws a
            // NullReferenceException.
            point.Transform = _instantiator.InstantiatePrefab(_settings.TeleportPrefab).transform;
            // The point stays hidden until UpdateTeleportPointVisiblity decides otherwise.
            point.Transform.gameObject.SetActive(false);

            var view = point.Transform.GetComponent<TeleportPointView>();
            point.View = view;

            StateData.Resolvers.VrTeleportPosition.GetStateValue(state, out var teleportPosition);
            StateData.Resolvers.VrTeleportRotation.GetStateValue(state, out var teleportRotation);

            // Flatten teleport rotation along Y axis
            teleportRotation = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(teleportRotation * Vector3.forward, Vector3.up));

            // The flattened rotation keeps only heading. For example, a forward of (0, -0.5, 0.87)
            // projects to (0, 0, 0.87), a level facing along +z.
            point.Transform.SetPositionAndRotation(teleportPosition, teleportRotation);

            StateData.Resolvers.VrTeleportSetsOrientation.GetStateValue(state, out var setsOrientation);
            var anchor = point.Transform.GetComponent<TeleportationAnchor>();
            // When the state sets orientation, the user is turned to the anchor's forward;
            // otherwise only up is matched and the directional input picks the facing.
            anchor.matchOrientation = setsOrientation
                ? MatchOrientation.TargetUpAndForward
                : MatchOrientation.TargetUp;
            anchor.matchDirectionalInput = !setsOrientation;

            // Each lambda captures its point, so the shared handlers know which anchor fired.
            anchor.teleporting.AddListener(args => OnTeleportingToPoint(args, point));
            anchor.hoverEntered.AddListener(args => OnTeleportPointHoverEntered(args, point));
            anchor.hoverExited.AddListener(args => OnTeleportPointHoverExited(args, point));

            StateData.Resolvers.Name.GetStateValue(state, out point.DisplayName);

            StateData.Resolvers.TeleportColor.GetStateValue(state, out point.Color);
            StateData.Resolvers.VrTeleportSetsOrientation.GetStateValue(state, out point.SetDirection);
            StateData.Resolvers.VrTeleport.GetStateValue(state, out point.IsTeleportEnabled);
            StateData.Resolvers.ForceTeleport.GetStateValue(state, out point.ForceTeleport);

            _teleportPoints.Add(state.Id, point);
        }

        private void OnTeleportingToPoint(TeleportingEventArgs args, TeleportPoint teleportPoint)
        {
            // Find stateId for Point
            var stateId = _teleportPoints.Single(kvp => kvp.Value == teleportPoint).Key;

            // The flag only affects handlers that run during SetState.
            _isTeleportDrivenStateChange = true;
            _stateManager.SetState(stateId, false, false);
            _isTeleportDrivenStateChange = false;        }

        private void OnTeleportPointHoverEntered(HoverEnterEventArgs args, TeleportPoint teleportPoint)
        {
            // Entering a second point does not show its title; it appears only after the earlier
            // point exits.
            _hoveredPoints.Add(teleportPoint);
            _hoveredPoints[0].View.TitleText.gameObject.SetActive(true);
        }

        private void OnTeleportPointHoverExited(HoverExitEventArgs args, TeleportPoint teleportPoint)
        {
            // The exiting point's title is hidden before the next hovered point, if any, is
            // promoted to index 0.
            teleportPoint.View.TitleText.gameObject.SetActive(false);
            _hoveredPoints.Remove(teleportPoint);

            if (_hoveredPoints.Count > 0)
            {
                _hoveredPoints[0].View.TitleText.gameObject.SetActive(true);
            }
        }

        private void OnStateInitialized(StateManager.StateDataChangeArgs args)
        {
            StateData.Resolvers.VrTeleportPosition.GetStateValue(args.StateData, out var position);
            StateData.Resolvers.VrTeleportRotation.GetStateValue(args.StateData, out var rotation);

            // Only the yaw of the stored rotation is used; for example, Euler (20, 90, 5) becomes
            // (0, 90, 0).
            _xrManager.TeleportTo(position, Quaternion.Euler(0, rotation.eulerAngles.y, 0), MatchOrientation.TargetUpAndForward);
        }

        /// <summary>
        /// Runs for every state change, including the first one, which OnStateInitialized also
        /// handles.
        /// </summary>
        private void OnStateChanged(StateManager.StateDataChangeArgs args)
        {
            var state = args.StateData;

            if (!_initialized || state == null || state.Id == Guid.Empty)
            {
                _currentTeleportPoint = null;
                return;
            }
                
            // Uses the manager's ActiveState, not args.StateData, to find the point and its title.
            _currentTeleportPoint = _teleportPoints[_stateManager.ActiveState.Id];
            _currentTeleportPoint.View.TitleText.text = _stateManager.ActiveState.Name;

            // A forced teleport happens only when the state change did not come from teleporting
            // to this point.
            if (_currentTeleportPoint.ForceTeleport && !_isTeleportDrivenStateChange)
            {
                _xrManager.TeleportTo(_currentTeleportPoint.Transform.position,
                    Quaternion.Euler(0, _currentTeleportPoint.Transform.rotation.eulerAngles.y, 0),
                    MatchOrientation.TargetUpAndForward);

                if (_xrMenuHandler.IsShowing)
                {
                    // The menu is moved a frame later, after the rig has moved.
                    _asyncProcessor.Process(RepositionMenuAfterStateChanged());
                }
            }

            var previousState = _stateManager.GetPreviousState();
            var nextState = _stateManager.GetNextState();

            if (previousState != null)
            {
                _previousTeleportPoint = _teleportPoints[previousState.Id];
                // The previous and next titles are replaced with fixed labels, while the current
                // point shows the state name.
                _previousTeleportPoint.View.TitleText.text = "Previous";
            }
            else
            {
                _previousTeleportPoint = null;
            }

            if (nextState != null)
            {
                _nextTeleportPoint = _teleportPoints[nextState.Id];
                _nextTeleportPoint.View.TitleText.text = "Next";
            }
            else
            {
                _nextTeleportPoint = null;
            }

            UpdateTeleportPointVisiblity();
        }

        private async Task RepositionMenuAfterStateChanged()
        {
            await Awaiters.NextFrame;
            var cameraTransform = _xrManager.Camera.transform;
            _xrMenuHandler.RepositionMenu(false, cameraTransform.position, cameraTransform.rotation);
        }

        /// <summary>
        /// A point is active only if the teleport input is held, the point has teleport enabled,
        /// and it is the previous, current or next point. For example, releasing the input hides
        /// every point.
        /// </summary>
        private void UpdateTeleportPointVisiblity()
        {
            foreach (var point in _teleportPoints.Values)
            {
                if ((_isTeleportInteractorActive && point.IsTeleportEnabled &&
                     (point == _previousTeleportPoint || point == _currentTeleportPoint || point == _nextTeleportPoint)))
                {
                    point.Transform.gameObject.SetActive(true);
                    continue;
                }

                point.Transform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Holds a per-state teleport target: the instantiated prefab, its view, and the values
        /// read from the state's resolvers.
        /// </summary>
        public class TeleportPoint
        {
            public TeleportPointView View;
            public Guid StateId;

            public string DisplayName;

            public bool SetDirection;
            public bool ForceTeleport;
            public bool IsTeleportEnabled;
            
            public Color Color;
            public Vector3 Position;
            public Quaternion Rotation;

            public Transform Transform;
        }

        /// <summary>
        /// Holds the serialized prefab used for every teleport point.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public GameObject TeleportPrefab;
        }
    }
}
