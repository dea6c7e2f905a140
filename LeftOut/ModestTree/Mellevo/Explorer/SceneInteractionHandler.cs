/*
 * Turns pointer input on scene objects and hitpoints into hover, selection, laser targeting, menu
 * actions and two kinds of drag. An inspect drag goes through StartSceneObjectMove,
 * UpdateSceneObjectMove and EndSceneObjectMove and ends with a release velocity. A free-mode move
 * drag goes through the dummy-move calls and turns camera input off while it runs. Mode flags come
 * from signal subscriptions made in Initialize, and Reinitialize attaches the per-object handlers
 * to the scene object views present at that moment. While a drag is active, Tick projects the
 * cursor onto a camera-facing plane each frame and pushes the new position until the drag end
 * clears the dragged object.
 */
using System;
using UniRx;
using UnityEngine;
using ModestTree.Util;
using Zenject;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Initialize must run before any drag starts, because `_camera` is only set once the
    /// controller's Camera observable emits, and both drag starts and Tick dereference it.
    /// </summary>
    public class SceneInteractionHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly SceneObjectTransformSyncManager _sceneObjectTransformSyncManager;
        private readonly ExplorerSceneController _explorerSceneController;
        private readonly FocusSelectedHandler _focusSelectedHandler;
        private readonly LaserPointerManager _laserPointerManager;
        private readonly CameraInputHandler _cameraInputHandler;
        private readonly PermissionsManager _permissionsManager;
        private readonly FreeModeTypeSignal _freeModeTypeSignal;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly PlayerToolState _playerToolState;
        private readonly FreeDrawSignal _freeDrawSignal;
        private readonly FreeModeSignal _freeModeSignal;
        private readonly MgInputManager _inputManager;
        private readonly SceneManager _sceneManager;

        /// <summary>
        /// Stays null until OnCameraChanged is called from the Camera subscription.
        /// </summary>
        private IMtCamera _camera;
        /// <summary>
        /// Non-null exactly while a drag, inspect or move, is in progress; Tick and OnDragSourceEnd
        /// do nothing without it.
        /// </summary>
        private SceneObjectView _interactedObject;
        /// <summary>
        /// The view currently targeted by the laser; clicks toggle it, and entering or leaving the
        /// laser tool resets it.
        /// </summary>
        private SceneObjectView _laseredObject;

        private bool _laserPointerActive;
        private bool _freeModeActive;
        private bool _drawModeActive;
        /// <summary>
        /// Tells the active drag apart: true for a free-mode move, false for an inspect drag.
        /// </summary>
        private bool _isMoving;
        private bool _isVr;

        /// <summary>
        /// Cursor hit point at drag start. Tick adds the cursor's offset from it to
        /// `_startPosition`, so the object does not jump to the cursor: start (1,0,0), first hit
        /// (1.2,0.5,0), later hit (2.2,0.5,0) gives (2,0,0).
        /// </summary>
        private Vector3 _startPointOnPlane;
        private Vector3 _startPosition;
        private Quaternion _startRotation;

        /// <summary>
        /// The last two positions from Tick, kept so EndInspect can derive a release velocity.
        /// </summary>
        private Vector3 _previousPosition;
        private Vector3 _currentPosition;
        /// <summary>
        /// Taken from the object at drag start and never changed by the drag, so the rotation
        /// passes through each update unchanged.
        /// </summary>
        private Quaternion _currentRotation;

        private FreeModeType _freeModeType;

        public SceneInteractionHandler(
            SceneObjectTransformSyncManager sceneObjectTransformSyncManager,
            ExplorerSceneController explorerSceneController,
            FocusSelectedHandler focusSelectedHandler,
            LaserPointerManager laserPointerManager,
            [InjectOptional]
            CameraInputHandler cameraInputHandler,
            PermissionsManager permissionsManager,
            FreeModeTypeSignal freeModeTypeSignal,
            MenuActionHandler menuActionHandler,
            PlayerToolState playerToolState,
            FreeDrawSignal freeDrawSignal,
            FreeModeSignal freeModeSignal,
            MgInputManager inputManager,
            SceneManager sceneManager)
        {
            _sceneObjectTransformSyncManager = sceneObjectTransformSyncManager;
            _explorerSceneController = explorerSceneController;
            _focusSelectedHandler = focusSelectedHandler;
            _laserPointerManager = laserPointerManager;
            _cameraInputHandler = cameraInputHandler;
            _permissionsManager = permissionsManager;
            _freeModeTypeSignal = freeModeTypeSignal;
            _menuActionHandler = menuActionHandler;
            _playerToolState = playerToolState;
            _freeDrawSignal = freeDrawSignal;
            _freeModeSignal = freeModeSignal;
            _inputManager = inputManager;
            _sceneManager = sceneManager;

            // VR is inferred from the optional camera input handler not being bound. The move path
            // uses that handler, but it is only reachable through drag handlers that are
            // subscribed only when not in VR.
            _isVr = _cameraInputHandler == null;
        }

        public void Initialize()
        {
            _playerToolState.LaserToolEnabledObservable.Subscribe(OnLaserPointerEnabledChanged).AddTo(this);
            _freeModeTypeSignal.AsObservable.Subscribe(OnFreeModeTypeChanged).AddTo(this);
            _freeDrawSignal.AsObservable.Subscribe(OnFreeDrawChanged).AddTo(this);
            _freeModeSignal.AsObservable.Subscribe(OnFreeModeChanged).AddTo(this);
            // Root-level fallback that only sees clicks no object or hitpoint handler has marked
            // as used.
            _inputManager.RootControl.MouseClickStream.Subscribe(OnMouseClickFallback).AddTo(this);

            _explorerSceneController.Camera.Subscribe(OnCameraChanged).AddTo(this);

            // Existing hitpoints are subscribed here, and the ObserveAdd subscription below covers
            // those added later.
            foreach (var hitpoint in _sceneManager.HitPointViews)
            {
                OnHitpointAdded(hitpoint);
            }

            _sceneManager.HitPointViewDictionary.ObserveAdd().Subscribe(OnHitpointAdded).AddTo(this);
        }

        public void Tick()
        {
            if (_interactedObject != null)
            {
                // The plane passes through the drag's start position with its normal pointing back
                // at the camera. If the cursor gives no point this frame, the update is skipped
                // and the last position stays in place.
                var position = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, -_camera.LookDirection, _startPosition);
                if (!position.HasValue)
                {
                    return;
                }

                // Shifting before overwriting keeps the last frame's displacement for the velocity
                // in EndInspect.
                _previousPosition = _currentPosition;
                _currentPosition = _startPosition + (position.Value - _startPointOnPlane);

                if (_isMoving)
                {
                    _sceneObjectTransformSyncManager.UpdateDummySceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation);
                }
                else
                {
                    _sceneObjectTransformSyncManager.UpdateSceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation);
                }
            }
        }

        /// <summary>
        /// Each call subscribes to every view currently in SceneObjectViews. AddTo(view) ties these
        /// subscriptions to the view's lifetime, not to this handler's.
        /// </summary>
        public void Reinitialize()
        {
            // Add sceneObject listeners
            foreach (var sceneObjectView in _sceneManager.SceneObjectViews)
            {
                // Each lambda captures this local so it passes its own view to the handler.
                var view = sceneObjectView;

                sceneObjectView.Control.MouseEnterStream.Subscribe((args) => OnMouseEnter(args, view)).AddTo(view);
                sceneObjectView.Control.MouseExitStream.Subscribe((args) => OnMouseExit(args, view)).AddTo(view);
                sceneObjectView.Control.MouseClickStream.Subscribe((args) => OnMouseClick(args, view)).AddTo(view);

                // Double-click and drag handlers are attached only on desktop, so move and inspect
                // drags cannot start in VR.
                if (!_isVr)
                {
                    // only on desktop
                    sceneObjectView.Control.MouseDoubleClickStream.Subscribe((args) => OnMouseDoubleClick(args, view)).AddTo(view);

                    sceneObjectView.Control.DragSourceStartStream.Subscribe((args) => OnDragSourceStart(args, view)).AddTo(view);
                    sceneObjectView.Control.DragSourceEndStream.Subscribe((args) => OnDragSourceEnd(args, view)).AddTo(view);
                }
            }
        }

        private void OnCameraChanged(IMtCamera camera)
        {
            _camera = camera;
        }

        /// <summary>
        /// Dropping the target on every enable or disable stops a stale laser target from surviving
        /// a tool switch.
        /// </summary>
        private void OnLaserPointerEnabledChanged(bool active)
        {
            _laserPointerActive = active;

            // reset laserTarget uppon entering or leaving the laserTool
            if (_laseredObject != null)
            {
                _laseredObject = null;
                _laserPointerManager.SetLaserTarget(Pid.Empty);
            }
        }

        private void OnFreeModeTypeChanged(FreeModeType freeModeType)
        {
            _freeModeType = freeModeType;
        }

        private void OnFreeModeChanged(bool active)
        {
            _freeModeActive = active;
        }

        private void OnFreeDrawChanged(bool active)
        {
            _drawModeActive = active;
        }

        private void OnMouseClickFallback(MgMouseClickArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            args.Use();
            // Holding Shift on an empty-space click keeps the current selection.
            if (!UnityUtil.IsShiftKeyDown)
            {
                // Deselect all objects
                ClearSelection();
            }
        }

        private void OnMouseDoubleClick(MgMouseClickArgs args, SceneObjectView view)
        {
            if (args.IsUsed || args.Control == null)
            {
                return;
            }

            args.Use();

            if (_sceneManager.IsInteractable(view))
            {
                _focusSelectedHandler.FocusSelected();
            }
        }

        private void OnMouseClick(MgMouseClickArgs args, SceneObjectView view)
        {
            if (args.IsUsed || args.Control == null)
            {
                return;
            }

            // In laser mode a click never selects or triggers actions. Clicking a different
            // interactable view retargets the laser, and clicking the current target again clears
            // it to Pid.Empty.
            if (_laserPointerActive)
            {
                args.Use();

                if (_sceneManager.IsInteractable(view))
                {
                    if (view != _laseredObject)
                    {
                        _laseredObject = view;
                        _laserPointerManager.SetLaserTarget(_laseredObject.Id);
                    }
                    else
                    {
                        _laseredObject = null;
                        _laserPointerManager.SetLaserTarget(Pid.Empty);
                    }
                }
            }
            else
            {
                // A normal click always clears the selection first. It then selects the view on
                // desktop and fires its action unless free mode is on, even when the view is not
                // interactable.
                args.Use();

                ClearSelection();

                if (_sceneManager.IsInteractable(view))
                {
                    if (!_isVr)
                    {
                        view.IsSelected = true;
                    }

                    if (!_freeModeActive && view.ActionData != null)
                    {
                        _menuActionHandler.TriggerActionFromSceneObject(view.Id, view.ActionData.ActionKey, view.Transform.position, view.Transform.rotation);
                    }
                }
            }
        }

        private void OnMouseEnter(MgMouseEnterArgs args, SceneObjectView view)
        {
            if (args.IsUsed || args.Control == null)
            {
                return;
            }

            // Only interactable views consume the enter event and show hover.
            if (_sceneManager.IsInteractable(view))
            {
                args.Use();

                view.IsHovered = true;
            }
        }

        /// <summary>
        /// Exit clears hover unconditionally, so hover is removed even if the view stopped being
        /// interactable or the event was used.
        /// </summary>
        private void OnMouseExit(MgMouseExitArgs args, SceneObjectView view)
        {
            view.IsHovered = false;
        }

        private void OnDragSourceStart(MgDragStartArgs args, SceneObjectView view)
        {
            if (args.IsUsed || args.DragSource == null)
            {
                return;
            }

            if(!_sceneManager.IsInteractable(view))
            {
                return;
            }

            // A move needs free mode of type Move with the model Idle. An inspect needs no laser,
            // no free mode, no draw mode, the model Idle or Step, and an Inspect action. In every
            // other case the drag args stay unused.
            if (_freeModeActive && _freeModeType == FreeModeType.Move && _sceneManager.ModelState.Value == StateData.ModelStates.Idle)
            {
                TryStartMove(args, view);
            }
            else if (!_laserPointerActive && !_freeModeActive && (_sceneManager.ModelState.Value == StateData.ModelStates.Idle || _sceneManager.ModelState.Value == StateData.ModelStates.Step))
            {
                if (!_drawModeActive && view.ActionData != null && view.ActionData.ActionType == ActionData.ActionTypes.Inspect)
                {
                    TryStartInspect(args, view);
                }
            }
        }

        /// <summary>
        /// The end event's args and view are ignored; the stored `_interactedObject` and
        /// `_isMoving` decide which end path runs.
        /// </summary>
        private void OnDragSourceEnd(MgDragEndArgs args, SceneObjectView view)
        {
            if (_interactedObject == null)
            {
                return;
            }

            if (_isMoving)
            {
                EndMove();
            }
            else
            {
                EndInspect();
            }
        }

        /// <summary>
        /// When the cursor misses the plane, nothing changes and the args are not used, so the drag
        /// is left for other handlers.
        /// </summary>
        private void TryStartInspect(MgDragStartArgs args, SceneObjectView view)
        {
            _startPosition = view.Position;
            var position = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, -_camera.LookDirection, _startPosition);
            if (!position.HasValue)
            {
                return;
            }

            ClearSelection();

            args.Use();
            _startPointOnPlane = position.Value;
            _interactedObject = view;
            _interactedObject.IsSelected = true;

            _currentPosition = _interactedObject.Position;
            // Setting previous and current to the same start position makes the release velocity
            // zero if the drag ends before Tick moves the object.
            _previousPosition = _interactedObject.Position;
            _currentRotation = _interactedObject.Rotation;

            _sceneObjectTransformSyncManager.StartSceneObjectMove(_interactedObject.Id);
        }

        private void EndInspect()
        {
            // Velocity is the last per-frame displacement divided by the current frame's delta:
            // 0.1 units over 0.02 s gives 5 units per second.
            var velocity = (_currentPosition - _previousPosition) / Time.deltaTime;

            _sceneObjectTransformSyncManager.EndSceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation, velocity);

            _interactedObject = null;
        }

        /// <summary>
        /// Same cursor projection as TryStartInspect, but it uses the dummy-move calls and locks
        /// camera input until EndMove.
        /// </summary>
        private void TryStartMove(MgDragStartArgs args, SceneObjectView view)
        {
            _startPosition = view.Position;
            var position = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, -_camera.LookDirection, _startPosition);
            if (!position.HasValue)
            {
                return;
            }

            ClearSelection();

            args.Use();
            _startPointOnPlane = position.Value;
            _interactedObject = view;
            _previousPosition = _interactedObject.Position;
            _currentPosition = _interactedObject.Position;
            _currentRotation = _interactedObject.Rotation;
            _interactedObject.IsSelected = true;

            // Keeps the camera from reacting to the same drag; EndMove turns camera input back on.
            _cameraInputHandler.InputDisabled = true;
            _isMoving = true;

            _sceneObjectTransformSyncManager.StartDummySceneObjectMove(_interactedObject.Id);
        }

        private void EndMove()
        {
            _sceneObjectTransformSyncManager.EndDummySceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation);

            _cameraInputHandler.InputDisabled = false;
            _interactedObject = null;
            _isMoving = false;
        }

        /// <summary>
        /// Clears only the scene object views; hitpoints and the laser target are left as they are.
        /// </summary>
        private void ClearSelection()
        {
            foreach (var sceneObject in _sceneManager.SceneObjectViews)
            {
                sceneObject.IsSelected = false;
            }
        }

        /// <summary>
        /// Adapter so the dictionary's add events reach the per-hitpoint subscription below.
        /// </summary>
        private void OnHitpointAdded(DictionaryAddEvent<Guid, HitPointView> addEvent)
        {
            OnHitpointAdded(addEvent.Value);
        }

        private void OnHitpointAdded(HitPointView hitpoint)
        {
            // The subscription goes into the hitpoint's own Subscriptions collection rather than
            // into this handler.
            hitpoint.ClickedStream.Subscribe(args => OnHitpointClicked(args, hitpoint)).AddTo(hitpoint.Subscriptions);
        }

        /// <summary>
        /// Consumes the click even when the hitpoint has no action, so the root fallback will not
        /// clear the selection.
        /// </summary>
        private void OnHitpointClicked(MgMouseClickArgs args, HitPointView view)
        {
            if (args.IsUsed)
            {
                return;
            }

            args.Use();

            if (view.ActionData != null)
            {
                _menuActionHandler.TriggerActionFromHitpoint(view.Id, view.ActionData.ActionKey, view.Position, view.Rotation);
            }
        }

        /// <summary>
        /// Gives the world point where the cursor's viewport ray meets the plane through `position`
        /// with the given normal, or null when the input manager has no cursor position or neither
        /// raycast reports a hit.
        /// </summary>
        private static Vector3? TryFindMousePointOnPlane(MgInputManager inputManager, Camera camera, Vector3 normal, Vector3 position)
        {
            var cursorPosition = inputManager.TryGetMouseViewportPosition(camera);
            if (!cursorPosition.HasValue)
            {
                return null;
            }

            var plane = new Plane(normal, position);
            var ray = camera.ViewportPointToRay(cursorPosition.Value);

            float rayDisance;
            if (!plane.Raycast(ray, out rayDisance))
            {
                // The raycast is tried a second time on the plane built with the opposite normal
                // through the same point before giving up.
                plane = new Plane(-normal, position);
                if (!plane.Raycast(ray, out rayDisance))
                {
                    return null;
                }
            }

            // The point lies the returned distance along the ray from its origin.
            return ray.GetPoint(rayDisance);
        }
    }
}
