/*
 * Grab tool for XR that moves a scene object with the right controller. On a left-button drag
 * start in Authoring state, the object is selected and a dummy transform parented to the
 * controller is placed at the object's pose, then a dummy move starts through
 * SceneObjectTransformSyncManager. Each Tick during the move sends the dummy's pose, so the object
 * follows the controller, keeping its offset from the moment of grabbing. Drag end or tool
 * deselection sends the final pose and releases the camera movement lock. Selecting the tool, and
 * any active state change while it is enabled, applies Authoring state.
 */
using ModestTree.Common;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrFreeGrabToolHandler : ObjectInteractionTool, IFreeGrabToolHandler, IInitializable, ITickable
    {
        private readonly SceneObjectTransformSyncManager _sceneObjectTransformSyncManager;
        private readonly ExplorerXrControllerHandler _controllerHandler;
        private readonly ProductSceneSettings _productSceneSettings;
        private readonly CameraInputHandler _cameraInputHandler;
        private readonly StateManager _stateManager;

        /// <summary>
        /// _isMoving and _interactedObject are set together in TryStartMove and cleared together in
        /// EndMove.
        /// </summary>
        private bool _isMoving;
        /// <summary>
        /// Lock from the camera input handler, held only during a move and disposed in EndMove.
        /// </summary>
        private System.IDisposable _movementLock;
        private SceneObjectView _interactedObject;
        /// <summary>
        /// Child of the right controller root, so its world pose moves with the controller and
        /// carries the grabbed object's pose.
        /// </summary>
        private Transform _dummy;
        
        public XrFreeGrabToolHandler(
            SceneObjectTransformSyncManager sceneObjectTransformSyncManager,
            ExplorerXrControllerHandler controllerHandler,
            ProductSceneSettings productSceneSettings,
            [InjectOptional]CameraInputHandler cameraInputHandler,
            StateManager stateManager)
        {
            _sceneObjectTransformSyncManager = sceneObjectTransformSyncManager;
            _controllerHandler = controllerHandler;
            _productSceneSettings = productSceneSettings;
            _cameraInputHandler = cameraInputHandler;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            base.Type = Tool.ToolType.Grab;
            base.RequiresFreeplayMode = Tool.RequiredFreeplayMode.Custom;
            base.Icon = GetIcon("FreeGrabToolIcon");
            base.UiVisibilityKey = "Tools.Grab";
            // Only drag start and drag end are routed to this tool.
            InteractionTypes = ObjectInteractionTool.ObjectInteractions.DragStart | ObjectInteractionTool.ObjectInteractions.DragEnd;
            SetupObjectInteractions();
            SetupObjectInteractivity();
            Transform rightController = _controllerHandler.RightControllerRoot;
            _dummy = new GameObject("VrMoveDummy").transform;
            _dummy.SetParent(rightController);
            // While the tool is enabled, every active state change calls OnSelected, which forces
            // Authoring state again.
            _stateManager.ActiveStateChangedStream
                .Subscribe(OnActiveStateChanged)
                .AddTo(this);
        }

        public void Tick()
        {
            if (_interactedObject != null && _isMoving)
            {
                _sceneObjectTransformSyncManager.UpdateDummySceneObjectMove(_interactedObject.Id, _dummy.position, _dummy.rotation);
            }
        }

        private void OnActiveStateChanged()
        {
            if(_isEnabled)
            {
                OnSelected();
            }
        }

        protected override void OnDragStart(SceneManager.SceneObjectHandlerArgs<IMgDragStartArgs> args)
        {
            Assert.That(_productSceneSettings.Project.IsVrSelected);

            // Ignored when the tool is disabled, the event is already used, there is no drag
            // source, the object is not interactable, or a move is already running, so only one
            // object is grabbed at a time.
            if (!_isEnabled || args.Args.IsUsed || args.Args.DragSource == null || !args.Sender.IsInteractable || _isMoving)
            {
                return;
            }

            if (_sceneManager.ModelState.Value == StateData.ModelStates.Authoring)
            {
                TryStartMove(args.Args, args.Sender);
            }
        }

        private void TryStartMove(IMgDragStartArgs args, SceneObjectView view)
        {
            // Only an unused left-button drag starts a move.
            if (args.IsUsed || args.Button != MouseButtons.Left)
            {
                return;
            }

            ClearSelection();
            // Marks the drag as used so other handlers skip it.
            args.Use();
            _interactedObject = view;
            _interactedObject.IsSelected = true;
            // The dummy takes the object's pose before the move starts, so the first pose sent
            // equals the object's own and later ones add the controller's motion.
            _dummy.position = _interactedObject.Position;
            _dummy.rotation = _interactedObject.Rotation;

            if (_cameraInputHandler != null && _movementLock == null)
            {
                _movementLock = _cameraInputHandler.DisableMovement();
            }

            _isMoving = true;

            _sceneManager.SyncImmediate();
            _sceneObjectTransformSyncManager.StartDummySceneObjectMove(_interactedObject.Id);
        }

        protected override void OnDragEnd(SceneManager.SceneObjectHandlerArgs<IMgDragEndArgs> args)
        {
            Assert.That(_productSceneSettings.Project.IsVrSelected);

            // A drag end with no grabbed object is ignored.
            if (_interactedObject == null)
            {
                return;
            }

            if (_isMoving)
            {
                EndMove();
            }
        }

        public override void OnDeselected()
        {
            // Deselecting mid-drag ends the move first, so the final pose is sent and the camera
            // lock released.
            if (_isMoving)
            {
                EndMove();
            }
            base.OnDeselected();
        }

        private void EndMove()
        {
            // Needs a non-null _interactedObject; both callers check _isMoving, which is true only
            // while it is set.
            _sceneObjectTransformSyncManager.EndDummySceneObjectMove(_interactedObject.Id, _dummy.position, _dummy.rotation);

            _movementLock?.Dispose();
            _movementLock = null;

            _interactedObject = null;
            _isMoving = false;
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // Return to assembly state
            StateData modelState = new();
            modelState.ModelState = StateData.ModelStates.Authoring;
            _stateManager.ApplyChange(modelState, false);
        }

        /// <summary>
        /// Casts the pointer's viewport ray at a plane through position; if that misses, it tries
        /// the plane with reversed normal; returns null when there is no pointer position or
        /// neither plane is hit.
        /// </summary>
        private static Vector3? TryFindMousePointOnPlane(IMgInputManager inputManager, Camera camera, Vector3 normal, Vector3 position)
        {
            var mousePosition = inputManager.TryGetPointerViewportPosition(camera);
            if (!mousePosition.HasValue)
            {
                return null;
            }

            Ray ray = camera.ViewportPointToRay(mousePosition.Value);
            Plane checkPlane = new(normal, position);

            if (!checkPlane.Raycast(ray, out float distance))
            {
                checkPlane = new Plane(-normal, position);
                if (!checkPlane.Raycast(ray, out distance))
                {
                    return null;
                }
            }

            return ray.GetPoint(distance);
        }
    }
}
