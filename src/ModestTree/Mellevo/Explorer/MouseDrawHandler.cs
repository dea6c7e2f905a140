/*
 * Turns right-button mouse input into free-hand lines or cloned shapes drawn on a projected plane
 * in front of the camera. A right click on a scene object creates that plane (_drawPlane) and
 * shows a grid with on-screen controls for moving and rotating it. The accept button hides the
 * controls and locks camera rotation, and right drags then add points every Tick until the drag
 * ends or the pointer leaves the plane. DrawManager streams switch the tool on or off, change
 * mode, colour or thickness, and reset the plane; each of these ends or aborts the shapes in
 * progress. Control drags work from a snapshot taken at drag start, so each move or rotate event
 * is computed from that baseline and not from the previous event.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Handles input for drawing and create projected plane which the free draw uses as a base
    /// </summary>
    public class MouseDrawHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Tuning values, set from outside. Most are scale factors that the plane controls multiply
        /// by drag distance or camera distance.
        /// </summary>
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Euler rotation applied to the plane normal before the grid view is turned to face
            /// along it.
            /// </summary>
            public Vector3 adjustmentRotation;

            public string projectedPlaneMessage;
            public string projectedPlaneInstructions;
            public string projectedPlaneCreatedMessage;

            /// <summary>
            /// Control size per unit of distance from the camera to the grid; see
            /// CalculateControlObjectScale.
            /// </summary>
            public float standardControlScale;
            /// <summary>
            /// Multiplies control drag distance into plane movement along its normal in
            /// OnPlaneMoved.
            /// </summary>
            public float dragPlaneFactor;
            /// <summary>
            /// Degrees of rotation per unit of control drag distance, for both rotate handlers.
            /// </summary>
            public float rotatePlaneFactor;
            public float offsetPosition;
            /// <summary>
            /// Margin the x helper plane must win by in PickPlaneToUse before it replaces the y or
            /// draw plane.
            /// </summary>
            public float degreesToIgnoreAgainstXPlane;
            /// <summary>
            /// Grid texture tiling at one unit from the camera; it is divided by the distance each
            /// Tick.
            /// </summary>
            public float standardRendererTiling;
            [Tooltip("this many times the draw point can be further from the plane than a player")] public float proportionOfDrawingDistance;
        }

        /// <summary>
        /// Snapshot taken when a control drag starts, so move and rotate handlers can rebuild the
        /// plane from fixed start values. Null outside a control drag.
        /// </summary>
        private class InitialValues
        {
            //draw plane
            public Plane DrawPlane;
            /// <summary>
            /// Point on the draw plane at drag start; OnPlaneMoved adds its whole offset to this
            /// point.
            /// </summary>
            public Vector3 CentralPoint;

            //overlay
            public Quaternion Rotation;
            public Vector3 TransformRight;
            public Vector3 TransformForward;
            public Vector3 TransformUp;
            /// <summary>
            /// Where the pointer-down ray met each plane, or null where it missed. PickPlaneToUse
            /// only picks a plane whose entry is non-null.
            /// </summary>
            public Vector3? MousePosOnDrawPlane;
            public Vector3? MousePosOnYPlane;
            public Vector3? MousePosOnXPlane;
        }

        /// <summary>
        /// Which plane a control drag is measured on: the draw plane itself, one of the two helper
        /// planes through its centre, or none when the pointer-down ray hit none of them.
        /// </summary>
        private enum PlaneToUse
        {
            None,
            xPlane,
            yPlane,
            GridView
        }

        /// <summary>
        /// Source of the viewport whose pointer and drag events feed this handler.
        /// </summary>
        private readonly ExplorerViewport _playerViewport;
        private readonly PermissionsManager _permissionsManager;
        private readonly IMgInputManager _inputManager;
        private readonly StateManager _stateManager;
        private readonly SceneManager _sceneManager;
        private readonly DrawManager _drawManager;
        private readonly SignalBus _signalBus;
        private readonly Settings _settings;
        private readonly CameraInputHandler _cameraInputHandler;
        private readonly DrawPlaneControls _drawPlaneControls;

        /// <summary>
        /// Current drawing mode, copied from DrawManager; EndEditShape and AddPoint branch on it,
        /// so it changes only after open shapes are ended.
        /// </summary>
        private DrawMode _mode;

        /// <summary>
        /// Shapes begun by DragStart and not yet completed or aborted; empty when no stroke is in
        /// progress.
        /// </summary>
        private readonly List<DrawShape> _activeShapes = new List<DrawShape>();

        /// <summary>
        /// Scene camera, replaced whenever SceneManager publishes a new one. Most methods read it
        /// without a null check.
        /// </summary>
        private IMtCamera _camera;

        // these subscriptions will be cleared when the viewport is detatched from the player view
        private readonly CompositeDisposable _viewportSubscriptions = new CompositeDisposable();

        //projected plane
        private PlaneToUse _planeToUse;
        /// <summary>
        /// Helper planes through the draw plane centre, built at control drag start from the grid's
        /// right and up axes.
        /// </summary>
        private Plane _yPlane;
        private Plane _xPlane;

        /// <summary>
        /// Plane point where the current stroke began; Shape mode aligns the cloned shape from here
        /// to the pointer.
        /// </summary>
        private Vector3 _startPointOnPlane;

        /// <summary>
        /// True while DrawManager reports the draw tool on; set by OnFreeDrawChanged.
        /// </summary>
        private bool _freeDrawActive;
        /// <summary>
        /// Drawing permission from PermissionsManager; both flags must be true before anything is
        /// drawn or a plane is created.
        /// </summary>
        private bool _enabled;

        //drawing on projected plane
        private bool _controlsEnabled;
        /// <summary>
        /// Token from CameraInputHandler.DisableRotation, held while drawing on an accepted plane.
        /// Disposing it is how the lock ends, and it is null when no lock is held.
        /// </summary>
        private IDisposable _rotationLock;

        /// <summary>
        /// True between the start and end of a control drag; Tick then stops repositioning and
        /// rescaling the controls.
        /// </summary>
        private bool _isTransformedByControls;
        /// <summary>
        /// Set when a draw drag starts and cleared when it ends; Tick only samples the pointer
        /// while it is set.
        /// </summary>
        private bool _isDrawing;

        private IMgViewport _viewport;

        /// <summary>
        /// The projected plane; null means none has been created yet. The next qualifying right
        /// click creates one.
        /// </summary>
        private DrawPlane _drawPlane;
        private MouseDrawGridView _gridView;

        private InitialValues _initialValues;

        /// <summary>
        /// Ray entry distances mapped to 0..1 by UpdateDrawDistance; 10 or more gives full line
        /// scale.
        /// </summary>
        private readonly float _minDrawDistance = 0.001f;
        private readonly float _maxDrawDistance = 10f;
        private readonly float _drawDistanceFactor = 100f;

        /// <summary>
        /// Name passed to BeginClonedShape in Shape mode.
        /// </summary>
        private readonly string _currentBaseShape = "Arrow";

        /// <summary>
        /// Only stores the injected services; the subscriptions that make the handler active are
        /// made in Initialize.
        /// </summary>
        public MouseDrawHandler(
            ExplorerViewport playerViewport,
            PermissionsManager permissionsManager,
            IMgInputManager inputManager,
            StateManager stateManager,
            SceneManager sceneManager,
            DrawManager drawManager,
            SignalBus signalBus,
            Settings settings,
            MouseDrawGridView drawPlaneGameObject,
            DrawPlaneControls drawPlaneControls,
            CameraInputHandler cameraInputHandler
        )
        {
            _playerViewport = playerViewport;
            _permissionsManager = permissionsManager;
            _inputManager = inputManager;
            _stateManager = stateManager;
            _sceneManager = sceneManager;
            _drawManager = drawManager;
            _signalBus = signalBus;
            _settings = settings;
            _gridView = drawPlaneGameObject;
            _drawPlaneControls = drawPlaneControls;
            _cameraInputHandler = cameraInputHandler;
        }

        /// <summary>
        /// Subscribes to every input and state stream for the handler's lifetime and starts with
        /// the grid hidden. Each subscription is tied to this object, so base.Dispose ends it.
        /// </summary>
        public void Initialize()
        {
            _stateManager.ActiveStateChangedStream.Subscribe(args => OnStateChanged()).AddTo(this);;

            _playerViewport.ViewportProperty.Subscribe(OnViewportChanged).AddTo(this);
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);

            _permissionsManager.DrawingEnabledStream.Subscribe(OnDrawingEnabledChanged).AddTo(this);

            _drawManager.ShapesCleardStream.Subscribe(_ => OnShapesCleared()).AddTo(this);
            _drawManager.LineThickness.Subscribe(newValue => OnLineThicknessChanged(newValue)).AddTo(this);
            _drawManager.DrawMode.Subscribe(mode => OnDrawModeChanged(mode)).AddTo(this);
            _drawManager.DrawColor.Subscribe(newValue => OnDrawColorChanged(newValue)).AddTo(this);
            _drawManager.Enabled.Subscribe(newValue => OnFreeDrawChanged(newValue)).AddTo(this);
            _drawManager.ResetDrawingPlaneStream.Subscribe(_ => ResetOverlay()).AddTo(this);

            //events created in the project plane control
            _drawPlaneControls.MoveDragStream.Subscribe(distance => OnPlaneMoved(distance)).AddTo(this);
            _drawPlaneControls.RotateXStream.Subscribe(distance => OnPlaneRotatedX(distance)).AddTo(this);
            _drawPlaneControls.RotateYStream.Subscribe(distance => OnPlaneRotatedY(distance)).AddTo(this);
            _drawPlaneControls.DragStartStream.Subscribe(_ => OnDragControlsStart()).AddTo(this);
            _drawPlaneControls.DragEndStream.Subscribe(_ => OnDragControlEnd()).AddTo(this);
            _drawPlaneControls.AcceptedClickedStream.Subscribe(_ => OnAcceptButtonClicked()).AddTo(this);

            // Drag ends seen in preview end a stroke even when the viewport's own event is not
            // raised for this handler.
            _inputManager.PreviewEvents.DragSourceEnd.Subscribe(OnDragEnd).AddTo(this);

            // Hides the grid without firing the instruction toast, because that only happens when
            // it is shown.
            ShowDrawPlanePreview(false);
        }

        /// <summary>
        /// Releases the rotation lock first, then the viewport subscriptions, then the grid object.
        /// A later Dispose skips the grid because the field is null by then.
        /// </summary>
        public override void Dispose()
        {
            _rotationLock?.Dispose();
            _rotationLock = null;

            // Detaching leaves the grid, so the following block destroys it.
            if (_viewport != null){
                DetatchFromViewport();
                _viewport = null;
            }

            if (_gridView != null)
            {
                GameObject.Destroy(_gridView.gameObject);
                _gridView = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Returns to the state with no plane: drops the plane, releases the camera lock, hides
        /// grid and controls, and restores the faint grid material. Users with the tool on are told
        /// how to create a new plane.
        /// </summary>
        private void ResetOverlay()
        {
            _drawPlane = null;

            _controlsEnabled = false;
            _rotationLock?.Dispose();
            _rotationLock = null;

            ShowDrawPlanePreview(false);
            ChangePlaneMaterial(_gridView.GridLowOpacity);
            _gridView.ControlObject.gameObject.SetActive(false);
            _drawPlaneControls.ShowControls(false);

            if (_freeDrawActive)
            {
                PlayerNotificationSignal signal = new PlayerNotificationSignal(ToastHandler.Types.INFO, "Draw Tool", _settings.projectedPlaneMessage);
                _signalBus.Fire(signal);
            }
        }

        /// <summary>
        /// Per-frame drawing. It only runs with the tool on, drawing permitted and a plane present.
        /// Before accept it only keeps the controls placed. After accept, while a drag is active,
        /// it extends the open shapes or ends or restarts them.
        /// </summary>
        public void Tick()
        {
            if (!_freeDrawActive || !_enabled || _drawPlane == null)
            {
                return;
            }

            // Tiling is refreshed first, so the grid keeps its look even in frames that return
            // early below.
            UpdatePreviwPlaneTextureTiling();

            if(_controlsEnabled)
            {
                if(!_isTransformedByControls)
                {
                    UpdateControlsVisibilityAndPosition();
                    CalculateControlObjectScale();
                }

                return;
            }
            else if(!_isDrawing)
            {
                return; //avoid accidents from drawParticle calling DrawManager and already finishing a shape "manualy"
            }

            // The pointer is projected from its viewport position each frame; no hit (pointer off
            // screen or ray parallel to or away from the plane) ends the stroke.
            var pointOnPlane = TryFindMousePointOnPlane(_drawPlane.Value);
            if (pointOnPlane == null)
            {
                if (_activeShapes.Count > 0)
                {
                    EndEditShape();
                }

                return;
            }

            // Strokes are limited to a disc around the plane point nearest the camera. For
            // example, with the camera 5 units from the plane and proportionOfDrawingDistance 3,
            // points more than 15 units from that foot end the stroke.
            var planeCentral = _drawPlane.Value.ClosestPointOnPlane(_camera.Position);
            var distanceToCamera = Vector3.Distance(_camera.Position, planeCentral);
            if (Vector3.Distance(pointOnPlane.Value, planeCentral) > distanceToCamera*_settings.proportionOfDrawingDistance)
            {
                if (_activeShapes.Count > 0)
                {
                    EndEditShape();
                }

                return;
            }
            else if(_activeShapes.Count == 0)
            {
                // The pointer came back inside the limit after a stroke was ended, so a new shape
                // starts here; its first point is added next frame.
                DragStart();
                return;
            }

            AddPoint(pointOnPlane.Value);
        }

        /// <summary>
        /// Feeds one plane point to every open shape, according to the mode. Other modes ignore the
        /// point.
        /// </summary>
        private void AddPoint(Vector3 pointOnPlane)
        {
            switch (_mode)
            {
                case DrawMode.AddPointsWhilePressed:
                    foreach (var shape in _activeShapes)
                    {
                        shape.AddPoint(pointOnPlane);
                    }
                    break;
                
                case DrawMode.Shape:
                    foreach (var shape in _activeShapes)
                    {
                        // Skipped while the pointer is still on the start point, so alignment
                        // never gets a zero-length span.
                        if (_startPointOnPlane != pointOnPlane)
                        {
                            var up = Vector3.up;
                            if (_drawPlane != null)
                            {
                                // The world up axis is flattened onto the plane so the shape's up
                                // lies within the drawing surface.
                                up = Vector3.ProjectOnPlane(up, _drawPlane.Value.normal);
                            }

                            shape.UpdateShapeAlignment(_startPointOnPlane, pointOnPlane, up);
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        private void OnDrawingEnabledChanged(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// A state change throws away strokes in progress instead of completing them.
        /// </summary>
        private void OnStateChanged()
        {
            AbortAllDrawingShapes();
            _activeShapes.Clear();
        }

        /// <summary>
        /// Asks DrawManager to abort each open shape; the caller clears the list afterwards.
        /// </summary>
        private void AbortAllDrawingShapes()
        {
            if (_activeShapes.Count > 0)
            {
                foreach (var shape in _activeShapes)
                {
                    _drawManager.AbortShape(shape);
                }
            }
        }

        /// <summary>
        /// Moves the viewport subscriptions to the new viewport. The same viewport is ignored, so
        /// subscriptions are not doubled, and a null viewport only detaches.
        /// </summary>
        private void OnViewportChanged(IMgViewport viewport)
        {
            if (_viewport == viewport)
            {
                return;
            }
            if (_viewport != null)
            {
                DetatchFromViewport();
            }
            _viewport = viewport;
            if (_viewport != null)
            {
                AttachToViewport();
            }
        }

        private void OnSceneCameraChanged(IMtCamera camera)
        {
            _camera = camera;
        }

        /// <summary>
        /// Accepting the plane locks camera rotation so the view stays put relative to the plane.
        /// The lock is taken only once even if accept fires twice.
        /// </summary>
        private void OnAcceptButtonClicked()
        {
            if (_rotationLock == null)
            {
                _rotationLock = _cameraInputHandler.DisableRotation();
            }

            _controlsEnabled = false;
            _drawPlaneControls.ShowControls(false);
            _gridView.ControlObject.gameObject.SetActive(false);
            // The bright grid material marks the plane as accepted; ResetOverlay puts the faint
            // one back.
            ChangePlaneMaterial(_gridView.GridHighOpacity);

            PlayerNotificationSignal signal = new PlayerNotificationSignal(ToastHandler.Types.INFO, "Draw Tool", _settings.projectedPlaneCreatedMessage);
            _signalBus.Fire(signal);
        }

        /// <summary>
        /// Order matters: the snapshot must exist before the pointer-down hits are stored in it,
        /// and the helper planes must exist before both the hits and PickPlaneToUse use them.
        /// </summary>
        private void OnDragControlsStart()
        {
            _isTransformedByControls = true;

            _initialValues = StoreInitialValues();

            CreateHelperPlanes();
            StoreMouseDownPositions();
            PickPlaneToUse();
        }

        /// <summary>
        /// Requires a draw plane; the control drag streams only run while controls are shown, which
        /// is after a plane was created.
        /// </summary>
        private InitialValues StoreInitialValues()
        {
            return new InitialValues()
            {
                DrawPlane = _drawPlane.Value,
                CentralPoint = _drawPlane.CentralPoint,
                Rotation = _gridView.ControlObject.transform.rotation,
                TransformRight = _gridView.ControlObject.transform.right,
                TransformForward = _gridView.ControlObject.transform.forward,
                TransformUp = _gridView.ControlObject.transform.up
            };
        }

        /// <summary>
        /// The helper planes take their normals from the grid's right and up axes and pass through
        /// the plane centre, so each one contains the draw plane normal.
        /// </summary>
        private void CreateHelperPlanes()
        {
            _xPlane = new Plane(_gridView.transform.right, _drawPlane.CentralPoint);
            _yPlane = new Plane(_gridView.transform.up, _drawPlane.CentralPoint);
        }

        /// <summary>
        /// The control's mouse-down position is in screen coordinates, hence the screen-space
        /// overload.
        /// </summary>
        private void StoreMouseDownPositions()
        {
            _initialValues.MousePosOnXPlane = TryFindMousePointOnPlane(_xPlane, _drawPlaneControls.MouseDownPosition);
            _initialValues.MousePosOnYPlane = TryFindMousePointOnPlane(_yPlane, _drawPlaneControls.MouseDownPosition);
            _initialValues.MousePosOnDrawPlane = TryFindMousePointOnPlane(_drawPlane.Value, _drawPlaneControls.MouseDownPosition);
        }

        /// <summary>
        /// Picks the plane the camera faces most directly, among those the pointer-down ray hit, to
        /// measure the drag on. For example, with draw plane at 30°, y plane at 80° and x plane at
        /// 85° (differences 60, 10 and 5) and a margin of 10, the y plane wins because 5 + 10 is
        /// not below 10.
        /// </summary>
        private void PickPlaneToUse()
        {
            _planeToUse = PlaneToUse.None;

            var angleToDrawPlane = CalculateAngleCameraToPlane(_drawPlane.Value);
            var angleToYPlane = CalculateAngleCameraToPlane(_yPlane);
            var angleToXPlane = CalculateAngleCameraToPlane(_xPlane);

            // 90° means the camera looks straight at the plane, so a smaller distance from 90 is a
            // steadier surface for measuring the drag.
            var finalDifference = Mathf.Abs(angleToDrawPlane-90);

            if(_initialValues.MousePosOnDrawPlane != null)
            {
                _planeToUse = PlaneToUse.GridView;
            }

            if (Mathf.Abs(angleToYPlane-90) < finalDifference && _initialValues.MousePosOnYPlane != null)
            {
                finalDifference = Mathf.Abs(angleToYPlane-90);
                _planeToUse = PlaneToUse.yPlane;
            }
            if(Mathf.Abs(angleToXPlane-90) + _settings.degreesToIgnoreAgainstXPlane < finalDifference && _initialValues.MousePosOnXPlane != null)
            {
                _planeToUse = PlaneToUse.xPlane;
            }
        }

        /// <summary>
        /// Angle between the grid-to-camera vector and its projection onto the plane: 0° when the
        /// camera lies in the plane, 90° when it is on the normal.
        /// </summary>
        private float CalculateAngleCameraToPlane(Plane plane)
        {
            var cameraToPlane = Vector3.ProjectOnPlane(_camera.Position - _gridView.transform.position, plane.normal);

            return Vector3.Angle(_camera.Position - _gridView.transform.position, cameraToPlane);
        }

        /// <summary>
        /// Moves the plane along its normal in proportion to the control drag. The chosen plane's
        /// hit points only set the sign, and the position is always rebuilt from the snapshot
        /// centre.
        /// </summary>
        private void OnPlaneMoved(float distance)
        {
            if (_drawPlane == null)
            {
                return;
            }

            float dragDirection = 1f;
            // The sign of the incoming distance is dropped; direction comes only from the drag on
            // the chosen plane.
            distance = Math.Abs(distance);

            switch (_planeToUse)
            {
                case PlaneToUse.yPlane:
                    {
                        var dragPoint = TryFindMousePointOnPlane(_yPlane, _drawPlaneControls.CurrentMousePos);
                        if (dragPoint != null && dragPoint != _initialValues.MousePosOnYPlane)
                        {
                            var angleDrag = GetAngleDragToVector(dragPoint.Value, _initialValues.MousePosOnYPlane.Value, _initialValues.TransformForward);
                            // Dragging against the grid's snapshot forward (angle of 90° or more)
                            // reverses the movement.
                            dragDirection *= angleDrag >= 90 ? -1f : 1f;
                        }
                        else
                        {
                            // No hit, or the pointer has not moved from the pointer-down hit: the
                            // plane stays where it is for this event.
                            return;
                        }
                    }
                    break;

                case PlaneToUse.GridView:
                    {
                        var dragPoint = TryFindMousePointOnPlane(_initialValues.DrawPlane, _drawPlaneControls.CurrentMousePos);
                        if (dragPoint != null && dragPoint != _initialValues.MousePosOnDrawPlane)
                        {
                            var angleDrag = GetAngleDragToVector(dragPoint.Value, _initialValues.MousePosOnDrawPlane.Value, _initialValues.TransformUp);
                            dragDirection *= angleDrag >= 90 ? 1f : -1f;
                            // The result is flipped again when the camera is behind the plane, so
                            // the same screen drag moves it the same way seen from either side.
                            dragDirection *= _initialValues.DrawPlane.GetSide(_camera.Position) ? 1f : -1f;
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;

                case PlaneToUse.xPlane:
                    {
                        var dragPoint = TryFindMousePointOnPlane(_xPlane, _drawPlaneControls.CurrentMousePos);
                        if (dragPoint != null && dragPoint != _initialValues.MousePosOnXPlane)
                        {
                            var angleDrag = GetAngleDragToVector(dragPoint.Value, _initialValues.MousePosOnXPlane.Value, _initialValues.TransformForward);
                            dragDirection *= angleDrag >= 90 ? -1f : 1f;
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;

                // Reached only when no plane was picked; nothing is moved.
                default:
                    Assert.IsNotEqual(_planeToUse, PlaneToUse.None);
                    return;
            }

            // Speed grows with camera distance, clamped to 4..400 and divided by 4, so the factor
            // is 1..100. For example, a camera 40 units away gives 10.
            var distanceToPlane = Mathf.Clamp(Vector3.Distance(_initialValues.CentralPoint, _camera.Position), 4, 400)/4;
            var movement = dragDirection * _drawPlane.Value.normal * distance * _settings.dragPlaneFactor * distanceToPlane;

            // Plane, centre and grid are all set from the snapshot centre, so the three stay
            // together after each event.
            var newCenterPos = _initialValues.CentralPoint + movement;
            _drawPlane.Value = new Plane(_drawPlane.Value.normal, newCenterPos);
            _drawPlane.CentralPoint = newCenterPos;
            _gridView.transform.position = _initialValues.CentralPoint + movement;
        }

        /// <summary>
        /// Tilts the plane about the grid's snapshot right axis. Direction comes from the drag on
        /// the chosen plane, and the angle is rebuilt from the snapshot rotation on each event.
        /// </summary>
        private void OnPlaneRotatedX(float distance)
        {
            if (_drawPlane == null)
            {
                return;
            }

            float dragDirection = 1f;

            var distanceSign = Mathf.Sign(distance);
            distance = Math.Abs(distance);

            switch (_planeToUse)
            {
                case PlaneToUse.yPlane:
                    {
                        var dragPoint = TryFindMousePointOnPlane(_yPlane, _drawPlaneControls.CurrentMousePos);
                        if (dragPoint != null && dragPoint != _initialValues.MousePosOnYPlane)
                        {
                            var angleDrag = GetAngleDragToVector(dragPoint.Value, _initialValues.MousePosOnYPlane.Value, _initialValues.TransformForward);
                            dragDirection *= angleDrag >= 90 ? -1f : 1f;
                            dragDirection *= _yPlane.GetSide(_camera.Position) ? 1f : -1f;
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;

                case PlaneToUse.GridView:
                    {
                        var dragPoint = TryFindMousePointOnPlane(_initialValues.DrawPlane, _drawPlaneControls.CurrentMousePos);
                        if (dragPoint != null && dragPoint != _initialValues.MousePosOnDrawPlane)
                        {
                            var angleDrag = GetAngleDragToVector(dragPoint.Value, _initialValues.MousePosOnDrawPlane.Value, _initialValues.TransformUp);
                            dragDirection *= angleDrag >= 90 ? 1f : -1f;
                            dragDirection *= _initialValues.DrawPlane.GetSide(_camera.Position) ? 1f : -1f;
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;

                case PlaneToUse.xPlane:
                {
                    // On the x plane the drag runs along the rotation axis, so the event's own
                    // sign is used, flipped by the side of that plane the camera is on.
                    dragDirection *= distanceSign * (_xPlane.GetSide(_camera.Position) ? -1f : 1f);
                } break;

                default:
                    Assert.IsNotEqual(_planeToUse, PlaneToUse.None);
                    return;
            }

            // The plane passes through the grid's current position with the rotated forward as its
            // normal; the grid gets the same rotation directly.
            Quaternion dragFinal = Quaternion.AngleAxis(dragDirection * distance * _settings.rotatePlaneFactor, _initialValues.TransformRight) * _initialValues.Rotation;
            _drawPlane.Value = new Plane(dragFinal * Vector3.forward, _gridView.gameObject.transform.position);
            _gridView.transform.rotation = dragFinal;
        }

        /// <summary>
        /// Angle in degrees between the drag from start to end point and a reference axis: below 90
        /// means the drag follows the axis, 90 or more means it goes against it.
        /// </summary>
        private float GetAngleDragToVector(Vector3 endDragPos, Vector3 startDragPos, Vector3 vectorOnPlane)
        {
            Vector3 projectedVector = endDragPos - startDragPos;

            return Vector3.Angle(projectedVector, vectorOnPlane);
        }

        /// <summary>
        /// Turns the plane about world up by the signed drag distance from the snapshot rotation.
        /// It reads the snapshot, so it needs a control drag in progress.
        /// </summary>
        private void OnPlaneRotatedY(float distance)
        {
            if (_drawPlane == null)
            {
                return;
            }

            Quaternion dragFinal = Quaternion.AngleAxis(-distance * _settings.rotatePlaneFactor, Vector3.up) * _initialValues.Rotation;

            _drawPlane.Value = new Plane(dragFinal * Vector3.forward, _gridView.gameObject.transform.position);
            // The grid rotation is derived from the new normal and not set directly, so the
            // adjustment rotation is applied.
            UpdatePreviewPlaneRotation();
        }

        /// <summary>
        /// Ending a control drag lets Tick position the controls again and drops the snapshot.
        /// </summary>
        private void OnDragControlEnd()
        {
            _isTransformedByControls = false;
            _initialValues = null;
        }

        /// <summary>
        /// Subscriptions go into _viewportSubscriptions so DetatchFromViewport can drop them
        /// without touching the handler's other subscriptions.
        /// </summary>
        private void AttachToViewport()
        {
            _viewport.Events.PointerDown
                .Subscribe(OnViewportMouseDown)
                .AddTo(_viewportSubscriptions);

            // Previewed, so a right drag reaches the draw tool before the camera's pan or look.
            _inputManager.PreviewEvents.DragSourceStart
                .Subscribe(OnViewportDragStart)
                .AddTo(_viewportSubscriptions);

            _viewport.Events.DragSourceEnd
                .Subscribe(OnDragEnd)
                .AddTo(_viewportSubscriptions);
        }

        /// <summary>
        /// Ending a drag completes any open shapes and stops drawing; with the tool off it does
        /// nothing.
        /// </summary>
        private void OnDragEnd(IMgDragEndArgs args)
        {
            if(!_freeDrawActive)
            {
                return;
            }

            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }

            _isDrawing = false;
        }

        /// <summary>
        /// A right click creates the projected plane at the world point under the pointer. This
        /// only happens with the tool on, drawing allowed and no plane yet, and the click must be
        /// unused and land on a control.
        /// </summary>
        private void OnViewportMouseDown(IMgPointerDownArgs args)
        {
            if(args.IsUsed || (args.Button != MouseButtons.Right) || args.TargetControl == null)
            {
                return;
            }

            // With a plane already present the click is ignored; the plane has to be reset before
            // a new one can be placed.
            if(!_freeDrawActive || !_enabled || _drawPlane != null)
            {
                return;
            }

            //if the current control is a raycast blocker(canvas) the top component will be the viewport component. we don't want to create the projected plane in this case
            if (args.TopRaycastHit.HitComponent == _viewport)
            {
                return;
            }

            // The click is marked used so other handlers do not act on it; the plane then needs
            // the hit's world position.
            args.Use();
            UpdateDrawingPlane(args.TopRaycastHit.WorldPosition.Value);
            _controlsEnabled = true;

            _gridView.ControlObject.gameObject.SetActive(true);
            SetPreviewPlaneVisibility();
        }

        /// <summary>
        /// Sets DrawManager's line scale from how far along the pointer ray the plane lies. A miss
        /// leaves the scale unchanged.
        /// </summary>
        private void UpdateDrawDistance(Vector2 pos)
        {
            if(_drawPlane == null)
            {
                return;
            }

            Ray ray = _camera.UnityCamera.ViewportPointToRay(pos);
            float enter;

            if (_drawPlane.Value.Raycast(ray, out enter))
            {
                // Entry distance mapped to 0..1 over the min and max draw distances and clamped
                // there. For example, 5 units gives about 0.5.
                float distanceLerp = Mathf.InverseLerp(_minDrawDistance, _maxDrawDistance, enter);
                _drawManager.SetLineScale(GetDrawDistanceScaleToFactor(distanceLerp));
            }
        }

        /// <summary>
        /// Maps 0..1 to a line scale of 0.01..1: Lerp(1, 100, t)/100. For example, 0.5 gives
        /// 50.5/100, about 0.505.
        /// </summary>
        private float GetDrawDistanceScaleToFactor(float drawDistance)
        {
            return Mathf.Lerp(1, _drawDistanceFactor, drawDistance)/_drawDistanceFactor;
        }

        /// <summary>
        /// A right drag on the viewport starts a stroke with the tool on and drawing allowed. The
        /// drag is marked used so it is not passed on.
        /// </summary>
        private void OnViewportDragStart(IMgDragStartArgs args)
        {
            if (!_freeDrawActive || !_enabled)
            {
                return;
            }

            if(args.IsUsed || (args.Button != MouseButtons.Right))
            {
                return;
            }

            // Drags with Control held are left alone and not marked used.
            if (args.IsControlDown)
            {
                return;
            }

            if (args.DragSource is IMgViewport)
            {
                // If the pointer has no viewport position, the drag stays unused and no stroke
                // starts.
                var posOnViewport = _inputManager.TryGetPointerViewportPosition(_camera.UnityCamera);
                if (posOnViewport == null)
                {
                    return;
                }
                UpdateDrawDistance((Vector2)posOnViewport);
                args.Use();

                DragStart();
            }
        }

        /// <summary>
        /// Opens one shape at the pointer's plane point. It does nothing with no plane or while
        /// controls are still up, before accept.
        /// </summary>
        private void DragStart()
        {
            if(_drawPlane == null || _controlsEnabled)
            {
                return;
            }
            // Set before the hit test, so a drag that starts off the plane still lets Tick begin
            // the shape once the pointer reaches it.
            _isDrawing = true;

            var planeCentral = TryFindMousePointOnPlane(_drawPlane.Value);
            if (planeCentral == null)
            {
                return; //don't start any shape if we are looking to a direction with no plane associated
            }

            // The start point is kept for Shape mode alignment. Modes other than the two listed
            // open no shape.
            _startPointOnPlane = (Vector3)planeCentral;
            switch (_mode)
            {
                case DrawMode.AddPointsWhilePressed:
                    var activeShape = _drawManager.BeginFreeShape(_startPointOnPlane);
                    _activeShapes.Add(activeShape);
                    break;

                case DrawMode.Shape:
                    var cloneObject = _drawManager.BeginClonedShape(_currentBaseShape);
                    cloneObject.PositionValue = _startPointOnPlane;
                    _activeShapes.Add(cloneObject);
                    break;
            }
        }

        /// <summary>
        /// Open shapes are completed under the old mode before the mode changes, because
        /// EndEditShape branches on _mode.
        /// </summary>
        private void OnDrawModeChanged(DrawMode mode)
        {
            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
            _mode = mode;
        }

        /// <summary>
        /// DrawManager supplies the plane object for the camera and distance. Its value is then
        /// replaced by a plane through the clicked point whose normal points from the camera to
        /// that point.
        /// </summary>
        private void UpdateDrawingPlane(Vector3 planePos)
        {
            _drawPlane = _drawManager.GetBillboardDrawPlane(_camera.UnityCamera, Vector3.Distance(_camera.Position, planePos));
            _drawPlane.Value = new Plane((planePos - _camera.Position).normalized, planePos);
            _drawPlane.CentralPoint = planePos;
        }

        /// <summary>
        /// Turning the tool on or off completes open shapes and clears the plane in either case;
        /// the toast only appears when it was turned on.
        /// </summary>
        private void OnFreeDrawChanged(bool newValue)
        {
            _freeDrawActive = newValue;

            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }

            ResetOverlay();
        }

        /// <summary>
        /// A colour change completes the current stroke, so later strokes start as new shapes.
        /// </summary>
        private void OnDrawColorChanged(Color newValue)
        {
            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// A thickness change completes the current stroke, so later strokes start as new shapes.
        /// </summary>
        private void OnLineThicknessChanged(float newValue)
        {
            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// When DrawManager clears its shapes, the open ones are aborted and forgotten, not
        /// completed.
        /// </summary>
        private void OnShapesCleared()
        {
            AbortAllDrawingShapes();
            _activeShapes.Clear();
        }

        /// <summary>
        /// Completes every open shape under the current mode, then empties the list.
        /// </summary>
        private void EndEditShape()
        {
            for (int i = 0; i < _activeShapes.Count; i++)
            {
                switch (_mode)
                {
                    // Free lines are simplified and converted to unit positions before they are
                    // handed to DrawManager.
                    case DrawMode.AddPointsWhilePressed:
                        _activeShapes[i].Simplify();
                        _activeShapes[i].ChangeToUnitPositions();
                        _drawManager.CompleteShape(_activeShapes[i]);
                        break;

                    // Cloned shapes are completed first, then their current transform is copied
                    // into their stored position and rotation.
                    case DrawMode.Shape:
                        _drawManager.CompleteShape(_activeShapes[i]);
                        _activeShapes[i].PositionValue = _activeShapes[i].transform.position;
                        _activeShapes[i].RotationValue = _activeShapes[i].transform.rotation;
                        break;
                }
            }

            _activeShapes.Clear();
        }

        /// <summary>
        /// Shows the grid and places, turns and scales it for the current plane, or hides it when
        /// there is none.
        /// </summary>
        private void SetPreviewPlaneVisibility()
        {
            if (_drawPlane == null)
            {
                ShowDrawPlanePreview(false);
            }
            else
            {
                ShowDrawPlanePreview(true);
                UpdatePreviewPlanePostion();
                UpdatePreviewPlaneRotation();
                CalculateControlObjectScale();
            }
        }

        /// <summary>
        /// Turns the grid to look along the plane normal after the configured adjustment rotation.
        /// </summary>
        private void UpdatePreviewPlaneRotation()
        {
            var forward = Quaternion.Euler(_settings.adjustmentRotation) * _drawPlane.Value.normal;

            _gridView.transform.rotation = Quaternion.LookRotation(forward);
        }

        /// <summary>
        /// Moves the plane to the point under the pointer and turns it to face the camera from
        /// there. If the pointer ray misses the plane, the point nearest the camera is used
        /// instead.
        /// </summary>
        private void UpdatePreviewPlanePostion()
        {
            var pointOnPlane = TryFindMousePointOnPlane(_drawPlane.Value);
            if(pointOnPlane == null)
            {
                _gridView.ControlObject.transform.position = _gridView.transform.position;

                _gridView.transform.position = _drawPlane.CentralPoint;
                Vector3 distance = _camera.Position - _gridView.transform.position;
                pointOnPlane = Vector3.ProjectOnPlane(distance, _drawPlane.Value.normal) + _drawPlane.CentralPoint; //if the projected plane is always off position and facing the camera directly,
                                                                                                                     //there is no point on plane that the camera is looking at. this solves this issue and look to the direction
                                                                                                                     //which the projected plane is facing
            }

            // From here the plane is rebuilt through the chosen point with its normal pointing
            // from the camera to it, so it faces the camera.
            _gridView.transform.position = (Vector3)pointOnPlane;

            _drawPlane.Value = new Plane((pointOnPlane.Value - _camera.Position).normalized, (Vector3)pointOnPlane);
            _drawPlane.CentralPoint = (Vector3)pointOnPlane;
        }

        /// <summary>
        /// Scales the grid texture inversely with camera distance and moves the offset so the
        /// pattern stays centred.
        /// </summary>
        private void UpdatePreviwPlaneTextureTiling()
        {
            var distanceToCamera = _drawPlane.Value.GetDistanceToPoint(_camera.Position);

            // A camera lying in the plane gives zero distance; the early return avoids dividing by
            // it.
            if(distanceToCamera == 0)
            {
                return;
            }

            // For example, standardRendererTiling 2 at distance 1 gives tiling 2 and offset 1 -
            // (2-1)/2 = 0.5. At distance 4, tiling is 0.5 and offset 1.25.
            var tiling = _settings.standardRendererTiling / distanceToCamera;
            foreach(var renderer in _gridView.PlaneRenderers)
            {
                renderer.material.mainTextureScale = new Vector2(tiling, tiling);
                renderer.material.mainTextureOffset = new Vector2(1-((tiling-1)/2), 1-((tiling-1)/2));
            }
        }

        /// <summary>
        /// Sets the same material on every plane renderer of the grid.
        /// </summary>
        private void ChangePlaneMaterial(Material material)
        {
            foreach(var renderer in _gridView.PlaneRenderers)
            {
                renderer.material = material;
            }
        }

        /// <summary>
        /// Every show fires the instruction toast, including repeated shows.
        /// </summary>
        private void ShowDrawPlanePreview(bool active)
        {
            _gridView.gameObject.SetActive(active);

            if (active)
            {
                PlayerNotificationSignal signal = new PlayerNotificationSignal(ToastHandler.Types.INFO, "Draw Tool", _settings.projectedPlaneInstructions);
                _signalBus.Fire(signal);
            }
        }

        //this function will calculate a scale based on the distance between the camera and grid view
        private void CalculateControlObjectScale()
        {
            // Size grows linearly with distance. For example, a scale of 0.1 at 20 units gives 2
            // on each axis, so the controls keep a steady on-screen size.
            var controlScale = _settings.standardControlScale * Vector3.Distance(_camera.Position, _gridView.transform.position);
            _gridView.ControlObject.transform.localScale = new Vector3(controlScale, controlScale, controlScale);
        }

        /// <summary>
        /// Places the UI controls over the control object's screen position. It acts only before
        /// the plane is accepted.
        /// </summary>
        private void UpdateControlsVisibilityAndPosition()
        {
            if (_controlsEnabled)
            {
                var controlViewportPoint = _camera.WorldToViewportPoint(_gridView.ControlObject.transform.position);
                // A positive z means the control object is in front of the camera; behind it the
                // UI controls are hidden.
                if (controlViewportPoint.z > 0)
                {
                    _gridView.ControlObject.SetActive(true);
                    _drawPlaneControls.ShowControls(true);
                    _drawPlaneControls.SetPosition(controlViewportPoint);
                }
                else
                {
                    _drawPlaneControls.ShowControls(false);
                }
            }
        }

        //look for the raycast in the plane
        private Vector3? TryFindMousePointOnPlane(Plane? plane)
        {
            Vector3? pointOnPlane = null;

            // Uses the current pointer in viewport coordinates (0..1). The other overload takes a
            // given position in screen pixels.
            Vector2? mousePos = _inputManager.TryGetPointerViewportPosition(_camera.UnityCamera);

            if (mousePos != null && plane != null)
            {
                Ray ray = _camera.ViewportPointToRay(new Vector3(((Vector2)mousePos).x, ((Vector2)mousePos).y, 1));
                float enter = 0.0f;

                // Raycast fails when the ray is parallel to the plane or points away from it; the
                // result then stays null.
                if (plane.Value.Raycast(ray, out enter))
                {
                    pointOnPlane = ray.GetPoint(enter);
                }
            }

            return pointOnPlane;
        }

        /// <summary>
        /// Same projection for a stored pointer position, for example a control's mouse-down or
        /// current position, in screen coordinates.
        /// </summary>
        private Vector3? TryFindMousePointOnPlane(Plane? plane, Vector2? mousePos)
        {
            Vector3? pointOnPlane = null;

            if (mousePos != null && plane != null)
            {
                Ray ray = _camera.ScreenPointToRay(new Vector3(((Vector2)mousePos).x, ((Vector2)mousePos).y, 1));
                float enter = 0.0f;

                if (plane.Value.Raycast(ray, out enter))
                {
                    pointOnPlane = ray.GetPoint(enter);
                }
            }

            return pointOnPlane;
        }

        private void DetatchFromViewport()
        {
            // Viewport event subscriptions end here; the grid object is kept for the next
            // viewport.
            _viewportSubscriptions.Clear();
        }
    }
}
