/*
 * Drags an interactable scene object across a plane through its starting position, with the
 * plane's normal opposite the camera's look direction. A left-button drag start in the Authoring
 * model state records where the pointer meets that plane. Tick then reprojects the pointer every
 * frame, moves the object by the pointer's offset from that point, and sends a dummy move to the
 * transform sync manager. Drag end sends the final position and the unchanged start rotation, then
 * clears the drag state. Selecting the tool applies the Authoring model state, and so does every
 * active-state change while the tool is enabled.
 */
using System;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Util;
using ModestTree.Common;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class FreeGrabToolHandler : ObjectInteractionTool, IFreeGrabToolHandler, IInitializable, ITickable
    {
        readonly SceneObjectTransformSyncManager _sceneObjectTransformSyncManager;
        readonly ProductSceneSettings _productSceneSettings;
        readonly CameraInputHandler _cameraInputHandler;
        readonly IMgInputManager _inputManager;
        readonly StateManager _stateManager;

        /// <summary>
        /// _camera holds the latest value from the SceneCamera stream, and Tick and TryStartMove
        /// use it to project the pointer.
        /// </summary>
        IMtCamera _camera;
        /// <summary>
        /// _isMoving is set together with _interactedObject in TryStartMove, and both are cleared
        /// together in EndMove.
        /// </summary>
        bool _isMoving;

        /// <summary>
        /// _movementLock is non-null only while a drag holds the camera movement lock, and the lock
        /// is taken only when the optional CameraInputHandler was injected.
        /// </summary>
        IDisposable _movementLock;

        SceneObjectView _interactedObject;

        /// <summary>
        /// _startPointOnPlane is the pointer's hit on the plane when the drag began. Each later hit
        /// is measured against it to get the object's offset.
        /// </summary>
        Vector3 _startPointOnPlane;
        Vector3 _startPosition;

        Vector3 _previousPosition;
        Vector3 _currentPosition;

        Quaternion _currentRotation;

        public FreeGrabToolHandler(
            SceneObjectTransformSyncManager sceneObjectTransformSyncManager,
            ProductSceneSettings productSceneSettings,
            [InjectOptional] CameraInputHandler cameraInputHandler,
            IMgInputManager inputManager,
            StateManager stateManager)
        {
            _sceneObjectTransformSyncManager = sceneObjectTransformSyncManager;
            _productSceneSettings = productSceneSettings;
            _cameraInputHandler = cameraInputHandler;
            _inputManager = inputManager;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            Type = ToolType.Grab;
            RequiresFreeplayMode = RequiredFreeplayMode.Custom;
            Icon = GetIcon("FreeGrabToolIcon");
            UiVisibilityKey = "Tools.Grab";
            InteractionTypes = ObjectInteractions.DragStart | ObjectInteractions.DragEnd;
            SetupObjectInteractions();
            SetupObjectInteractivity();

            _sceneManager.SceneCamera
                .Subscribe(OnSceneCameraChanged)
                .AddTo(this);

            _stateManager.ActiveStateChangedStream
                .Subscribe(_ => OnActiveStateChanged())
                .AddTo(this);
        }

        public void Tick()
        {
            if (_interactedObject != null)
            {
                // The plane passes through the object's start position with the normal opposite
                // the camera's look direction. Movement therefore follows the pointer on that
                // plane.
                var mousePosInPlane = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, -_camera.LookDirection, _startPosition);
                if (!mousePosInPlane.HasValue)
                {
                    // When the pointer cannot be projected, this frame is skipped and the object
                    // keeps its last sent position.
                    return;
                }

                _previousPosition = _currentPosition;
                // For example, a start position of (1,0,0), a start point of (0,0,5) and a current
                // hit of (0.5,0,5) give (1.5,0,0). The grab offset between pointer and object is
                // preserved.
                _currentPosition = _startPosition + (mousePosInPlane.Value - _startPointOnPlane);

                if (_isMoving)
                {
                    _sceneObjectTransformSyncManager.UpdateDummySceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation);
                }
            }
        }

        void OnActiveStateChanged()
        {
            if (_isEnabled)
            {
                // The Authoring state is reapplied after any active-state change while the tool is
                // enabled, through the same path used when the tool is selected.
                OnSelected();
            }
        }

        void OnSceneCameraChanged(IMtCamera camera)
        {
            _camera = camera;
        }

        protected override void OnDragStart(SceneManager.SceneObjectHandlerArgs<IMgDragStartArgs> args)
        {
            // The drag is rejected when the tool is disabled, when the drag was already used or
            // has no source, when the object is not interactable, or when a move is already
            // running.
            if (!_isEnabled || args.Args.IsUsed || args.Args.DragSource == null || !args.Sender.IsInteractable || _isMoving)
                return;

            // Moves start only in the Authoring model state.
            if (_sceneManager.ModelState.Value == StateData.ModelStates.Authoring)
            {
                TryStartMove(args.Args, args.Sender);
            }
        }

        void TryStartMove(IMgDragStartArgs args, SceneObjectView view)
        {
            // Only an unused left-button drag starts a move.
            if (args.IsUsed || args.Button != MouseButtons.Left)
            {
                return;
            }

            _startPosition = view.Position;
            var mousePosInPlane = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, -_camera.LookDirection, _startPosition);
            // With no plane hit, the method returns before args.Use, so the drag stays unused.
            if (!mousePosInPlane.HasValue)
            {
                return;
            }

            ClearSelection();
            // Marking the drag as used makes the IsUsed checks here reject it.
            args.Use();
            _startPointOnPlane = mousePosInPlane.Value;
            _interactedObject = view;
            _currentPosition = _interactedObject.Position;
            _previousPosition = _currentPosition;
            _currentRotation = _interactedObject.Rotation;
            _interactedObject.IsSelected = true;
            //DisableMovement so user can move along controller ray instead of head's
            if (_cameraInputHandler != null && _movementLock == null)
            {
                _movementLock = _cameraInputHandler.DisableMovement();
            }

            _isMoving = true;
            // Tick sends updates only while _isMoving is true, so a move always begins with this
            // start call.
            _sceneObjectTransformSyncManager.StartDummySceneObjectMove(_interactedObject.Id);
        }

        protected override void OnDragEnd(SceneManager.SceneObjectHandlerArgs<IMgDragEndArgs> args)
        {
            // A drag end with no part being moved is ignored.
            if (_interactedObject == null)
                return;

            if (_isMoving)
            {
                EndMove();
            }
        }

        void EndMove()
        {
            // The final position is the last one computed by Tick, and the rotation is the one
            // captured when the drag started.
            _sceneObjectTransformSyncManager.EndDummySceneObjectMove(_interactedObject.Id, _currentPosition, _currentRotation);
            // The lock is released and the field is cleared so the next drag can take the lock
            // again.
            _movementLock?.Dispose();
            _movementLock = null;
            _interactedObject = null;
            _isMoving = false;
        }

        public override void OnSelected()
        {
            base.OnSelected();

            var data = new StateData
            {
                ModelState = StateData.ModelStates.Authoring
            };
            _stateManager.ApplyChange(data, false);
        }

        static Vector3? TryFindMousePointOnPlane(IMgInputManager inputManager, Camera camera, Vector3 normal, Vector3 position)
        {
            // A null pointer position ends the search, and null is returned to the caller.
            var viewportPos = inputManager.TryGetPointerViewportPosition(camera);
            if (viewportPos == null)
            {
                return null;
            }
            
            var ray = camera.ViewportPointToRay(viewportPos.Value);
            var plane = new Plane(normal, position);

            float distance;
            // If the ray does not hit the plane, the plane is tried again with the opposite normal
            // through the same point. Null is returned only when both attempts fail.
            if (!plane.Raycast(ray, out distance))
            {
                plane = new Plane(-normal, position);
                if (!plane.Raycast(ray, out distance))
                {
                    return null;
                }
            }

            // The result is the point on the ray at the hit distance.
            return ray.GetPoint(distance);
        }
    }
}
