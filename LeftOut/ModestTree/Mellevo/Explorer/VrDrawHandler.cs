/*
 * Turns the right VR controller into a drawing tool for free-hand lines and cloned shapes, which
 * are built through the draw manager. Initialize subscribes to permission, free-draw, mode, color,
 * thickness, clear, trigger, selection, connection and state streams. These keep the enable flags
 * and mode current, and end or abort the shape being edited. A trigger press starts or extends the
 * active shape at the controller's point, and Tick grows or realigns it every frame while it is
 * active. Releasing the trigger or changing a drawing setting completes the shape through
 * EndEditShape.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using VRTK;

namespace ModestTree.Mellevo.Explorer
{
    public class VrDrawHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly PlayerToolState _playerToolState;
        readonly FreeDrawLineThicknessSignal _freeDrawLineThicknessSignal;
        readonly FreeDrawClearDrawingsSignal _freeDrawClearDrawingsSignal;
        readonly FreeDrawDrawModeSignal _freeDrawDrawModeSignal;
        readonly FreeDrawSignal _freeDrawSignal;
        readonly PermissionsManager _permissionsManager;
        readonly VrControllerHandler _rightController;
        readonly VrControllerHandler _leftController;
        readonly StateManager _stateManager;
        readonly DrawManager _drawManager;

        /// <summary>
        /// Current draw mode. EndEditShape finalizes by this value, so the mode is switched only
        /// after any active shape has ended.
        /// </summary>
        DrawMode _mode;
        /// <summary>
        /// Name of the base shape cloned in Shape mode; nothing in this class changes it.
        /// </summary>
        string _currentBaseShape = "Arrow";
        /// <summary>
        /// Drawing permission from the permissions manager; together with free-draw being active,
        /// it gates trigger, selection and Tick handling.
        /// </summary>
        bool _enabled;
        bool _triggerDown;

        bool _freeDrawActive;
        /// <summary>
        /// Set when the right controller's selections reach a canvas before any shape; while set, a
        /// trigger press does not start a shape.
        /// </summary>
        bool _interactingWithCanvas;
        float _radiusOffset;
        /// <summary>
        /// Point where a Shape-mode press began; Tick stretches the shape from here to the current
        /// point.
        /// </summary>
        Vector3 _startPosition;
        /// <summary>
        /// Shape being drawn or placed; set by a trigger press and cleared by EndEditShape, a state
        /// change or a clear.
        /// </summary>
        DrawShape _activeShape;
        /// <summary>
        /// Shape under the controller whose sphere marker is shown; the reference can remain after
        /// its sphere is hidden.
        /// </summary>
        DrawShape _touchedShape;
        Transform _originalParent;

        // Used to send transform information to our copiedShape
        Transform _dummy;

        public VrDrawHandler(PlayerToolState playerToolState, FreeDrawLineThicknessSignal freeDrawLineThicknessSignal, FreeDrawClearDrawingsSignal freeDrawClearDrawingsSignal, FreeDrawDrawModeSignal freeDrawDrawModeSignal, FreeDrawSignal freeDrawSignal, PermissionsManager permissionsManager, [Inject(Id = "RightController")] VrControllerHandler rightController, [Inject(Id = "LeftController")] VrControllerHandler leftController, StateManager stateManager, DrawManager drawManager)
        {
            _playerToolState = playerToolState;
            _freeDrawLineThicknessSignal = freeDrawLineThicknessSignal;
            _freeDrawClearDrawingsSignal = freeDrawClearDrawingsSignal;
            _freeDrawDrawModeSignal = freeDrawDrawModeSignal;
            _freeDrawSignal = freeDrawSignal;
            _permissionsManager = permissionsManager;
            _rightController = rightController;
            _leftController = leftController;
            _stateManager = stateManager;
            _drawManager = drawManager;
        }

        public void Initialize()
        {
            // The dummy is created here and re-created in OnIsConnected if Unity reports it
            // destroyed.
            _dummy = new GameObject().transform;

            _permissionsManager.DrawingEnabledStream
                .Subscribe(OnDrawingEnabledChanged)
                .AddTo(this);

            _freeDrawSignal.AsObservable
                .Subscribe(OnFreeDrawChanged)
                .AddTo(this);

            _freeDrawDrawModeSignal.AsObservable
                .Subscribe(OnDrawModeChanged)
                .AddTo(this);

            _playerToolState.ToolColorObservable
                .Subscribe(OnColorChanged)
                .AddTo(this);

            _freeDrawLineThicknessSignal.AsObservable
                .Subscribe(OnLineThicknessChanged)
                .AddTo(this);

            _freeDrawClearDrawingsSignal.AsObservable
                .Subscribe(OnClearDrawings)
                .AddTo(this);

            _rightController.TriggerPressStream
                .Subscribe(OnControllerTriggerPressed)
                .AddTo(this);

            _rightController.SelectionChangedStream
                .Subscribe(OnSelectionChanged)
                .AddTo(this);

            _rightController.IsConnectedStream
                .Subscribe(OnIsConnected)
                .AddTo(this);

            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged)
                .AddTo(this);
        }

        /// <summary>
        /// In AddPointsWhilePressed, each frame appends the current controller point, so points
        /// arrive once per frame while the trigger is held. In Shape mode, each frame re-fits the
        /// clone between the start point and the current point, using the controller's up vector.
        /// AddPointOnPress does nothing here, because its points come only from presses.
        /// </summary>
        public void Tick()
        {
            if (!_freeDrawActive || !_enabled || _activeShape == null)
            {
                return;
            }

            var point = GetPointFromController(_rightController);

            switch (_mode)
            {
                case DrawMode.AddPointsWhilePressed:
                    _activeShape.AddPoint(point);
                    break;

                case DrawMode.Shape:
                    var up = GetUpVectorFromController(_rightController);
                    _activeShape.UpdateShapeAlignment(_startPosition, point, up);
                    break;
            }
        }

        void OnDrawingEnabledChanged(bool enabled)
        {
            _enabled = enabled;
        }

        void OnIsConnected(bool newValue)
        {
            if (_dummy == null)
            {
                _dummy = new GameObject().transform;
            }

            if (newValue)
            {
                // Parenting the dummy to the attach point makes it follow the right controller; on
                // disconnect it is detached to the scene root.
                _dummy.SetParent(_rightController.GetAttachTransform(VrControllerAttachPoint.AttachPoint));
            }
            else
            {
                _dummy.SetParent(null);
            }
        }

        /// <summary>
        /// Uses AbortShape rather than CompleteShape, and drops the touched shape reference without
        /// changing its sphere.
        /// </summary>
        void OnStateChanged()
        {
            // If the state changes, assume that it could delete our object
            // So abort it
            if (_activeShape != null)
            {
                _drawManager.AbortShape(_activeShape);
            }

            _activeShape = null;
            _touchedShape = null;
        }

        /// <summary>
        /// The active shape must end before the new mode is stored, because EndEditShape finalizes
        /// according to _mode: a free line is simplified, while a cloned shape is not.
        /// </summary>
        void OnDrawModeChanged(DrawMode mode)
        {
            if (_activeShape != null)
            {
                EndEditShape();
            }

            _mode = mode;
        }

        /// <summary>
        /// A color change completes the shape in progress; the color itself is not stored here.
        /// </summary>
        void OnColorChanged(Color newValue)
        {
            if (_activeShape != null)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// A thickness change likewise only completes the shape in progress.
        /// </summary>
        void OnLineThicknessChanged(float newValue)
        {
            if (_activeShape != null)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// Drops both references without ending the shapes or hiding their spheres, then has the
        /// draw manager remove all shapes.
        /// </summary>
        void OnClearDrawings()
        {
            _activeShape = null;
            _touchedShape = null;
            _drawManager.ClearShapes();
        }

        /// <summary>
        /// Turning free draw on or off completes any active shape and hides the touched shape's
        /// sphere.
        /// </summary>
        void OnFreeDrawChanged(bool newValue)
        {
            _freeDrawActive = newValue;

            if (_activeShape != null)
            {
                EndEditShape();
            }

            if (_touchedShape != null)
            {
                _touchedShape.SphereVisible = false;
                _touchedShape = null;
            }
        }

        /// <summary>
        /// Scans the right controller's selections in order, and the first match ends the scan. A
        /// selection carrying a DrawShape becomes the touched shape with its sphere shown, and the
        /// previous shape's sphere is hidden. A selection carrying an MgCanvas instead marks canvas
        /// interaction. If neither is found, the touched shape's sphere is hidden but the reference
        /// is kept.
        /// </summary>
        void OnSelectionChanged()
        {
            // Quit early if free draw is not activated
            // If it's ever turned on, OnSelectionChange will
            // be called to initialize it properly
            if (!_freeDrawActive || !_enabled)
            {
                return;
            }

            _interactingWithCanvas = false;

            foreach (var selection in _rightController.CurrentSelections)
            {
                var selectedShape = selection.Selected.GetComponent<DrawShape>();

                if (selectedShape != null)
                {
                    if (_touchedShape != null && _touchedShape != selectedShape)
                    {
                        _touchedShape.SphereVisible = false;
                    }

                    _touchedShape = selectedShape;

                    if (_touchedShape != null)
                    {
                        _touchedShape.SphereVisible = true;
                    }

                    return;
                }

                if (selection.Selected.GetComponent<MgCanvas>() != null)
                {
                    _interactingWithCanvas = true;
                    return;
                }
            }

            if (_touchedShape != null)
            {
                _touchedShape.SphereVisible = false;
            }
        }

        /// <summary>
        /// A press while not over a canvas starts or extends a shape according to the mode. A
        /// release completes the active shape, except in AddPointOnPress, where one shape keeps
        /// gaining a point per press until a setting change ends it. E.g. three presses in
        /// AddPointOnPress add three points to the same shape.
        /// </summary>
        void OnControllerTriggerPressed(bool newValue)
        {
            if (!_freeDrawActive || !_enabled)
            {
                return;
            }

            // If trigger is pressed, then try to see if we
            if (newValue && !_interactingWithCanvas)
            {
                var point = GetPointFromController(_rightController);

                switch (_mode)
                {
                    case DrawMode.AddPointOnPress:
                        if (_activeShape != null)
                        {
                            _activeShape.AddPoint(point);
                        }
                        else
                        {
                            _activeShape = _drawManager.BeginFreeShape();
                            _activeShape.AddPoint(point);
                        }
                        break;

                    case DrawMode.AddPointsWhilePressed:
                        _activeShape = _drawManager.BeginFreeShape();
                        _activeShape.AddPoint(point); // First point added on press
                        break;

                    case DrawMode.Shape:
                        // The clone is placed at the press point, which is also kept as the fixed
                        // start for Tick's alignment.
                        _activeShape = _drawManager.BeginClonedShape(_currentBaseShape);
                        _activeShape.PositionValue = point;
                        _startPosition = point;
                        break;
                }
            }

            // If we stop holding down the trigger, and we're dragging a shape around, then stop this process
            if (!newValue && _activeShape != null && _mode != DrawMode.AddPointOnPress)
            {
                EndEditShape();
            }

            _triggerDown = newValue;
        }

        /// <summary>
        /// Requires a non-null active shape, which every caller checks first. Free lines are
        /// simplified and converted to unit positions before completion. A cloned shape is
        /// completed, and then its final transform is copied into its position and rotation values.
        /// </summary>
        void EndEditShape()
        {
            switch (_mode)
            {
                case DrawMode.AddPointOnPress:
                case DrawMode.AddPointsWhilePressed:
                    _activeShape.Simplify();
                    _activeShape.ChangeToUnitPositions();
                    _drawManager.CompleteShape(_activeShape);
                    break;

                case DrawMode.Shape:
                    _drawManager.CompleteShape(_activeShape);
                    _activeShape.PositionValue = _activeShape.transform.position;
                    _activeShape.RotationValue = _activeShape.transform.rotation;
                    break;
            }

            _activeShape.SphereVisible = false;
            _activeShape = null;
        }

        /// <summary>
        /// Uses the first selector matching the controller's current selection type: the tip for
        /// touch, the ray's end for pointer mode. Throws when no selector matches, so Tick and
        /// trigger handling depend on an active selector.
        /// </summary>
        Vector3 GetPointFromController(VrControllerHandler controller)
        {
            foreach (var selector in controller.Selectors)
            {
                if (selector.SelectionType != controller.SelectionType)
                {
                    continue;
                }

                switch (selector.SelectionType)
                {
                    case VrControllerHandler.SelectionTypes.Touch:
                        return selector.GetTipPosition();

                    case VrControllerHandler.SelectionTypes.Raycast:
                        return selector.GetRayEndPosition();
                }
            }

            throw Assert.CreateException("Controller selector mode isn't in a valid state to get point.");
        }

        /// <summary>
        /// Applies the same selector rule as GetPointFromController and returns the selector
        /// transform's up vector in both touch and pointer modes; throws when no selector matches.
        /// </summary>
        Vector3 GetUpVectorFromController(VrControllerHandler controller)
        {
            foreach (var selector in controller.Selectors)
            {
                if (selector.SelectionType != controller.SelectionType)
                {
                    continue;
                }

                switch (selector.SelectionType)
                {
                    case VrControllerHandler.SelectionTypes.Touch:
                    case VrControllerHandler.SelectionTypes.Raycast:
                        return selector.Transform.up;
                }
            }

            throw Assert.CreateException("Controller selector mode isn't in a valid state to get the up vector.");
        }
    }
}
