/*
 * Turns a pointer drag into an angle between 0 and RotationDegrees around RotationAxis through
 * RotationOrigin, and drives up to two animations with it as a 0..1 fraction. The pointer ray is
 * intersected with the plane through the origin perpendicular to the axis. Each tick adds the
 * signed angle between the previous and current hit points, so movement is tracked frame to frame.
 * The accumulated angle may overshoot the range by 10 degrees, but the applied value is clamped
 * and snapped. Dropping near either end completes the interaction; otherwise the value snaps to
 * the dropped step.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Plain data for a rotate drag: the dragged target, all targets, start, end and current
    /// rotations, and the 0..1 position.
    /// </summary>
    public class RotateOnAxisEventArgs
    {
        public TeakModel DraggedTarget;
        public TeakModel[] AllTargets;

        public Quaternion AxisStart;
        public Quaternion AxisEnd;
        public Quaternion CurrentPosition;

        public float NormalizedPosition;
    }

    public class RotateOnAxisHandler : TeakInteractionHandlerBase, ITeakAwaitable
    {
        readonly ModestTree.Common.ProductSceneSettings _productSceneSettings;
        readonly CameraInputHandler _cameraInputHandler;
        readonly IMgInputManager _inputManager;
        readonly Args _args;

        /// <summary>
        /// Scene camera, kept current by the SceneCamera subscription made on attach. TryStartMove
        /// and UpdateCurrentValue read its UnityCamera, so a drag needs that subscription to have
        /// delivered a camera first.
        /// </summary>
        IMtCamera _camera;

        IDisposable _movementLock;
        bool _isMoving;

        float _currentAxisPosition;
        float _currentNormalizedPosition;
        /// <summary>
        /// Plane through RotationOrigin with RotationAxis as its normal; pointer rays are
        /// intersected with it.
        /// </summary>
        Plane _axisPlane;

        /// <summary>
        /// Running angle that may go 10 degrees past either end; the applied value is this angle
        /// clamped to 0..RotationDegrees.
        /// </summary>
        float _desiredDragPosition;
        /// <summary>
        /// Plane hit point from the previous tick; each tick measures its angle from here and then
        /// replaces it.
        /// </summary>
        Vector3 _lastMousePosition;

        ITeakTransform _interactedObject;

        public RotateOnAxisHandler(
            SceneManager sceneManager,
            TeakScene teakScene,
            ModestTree.Common.ProductSceneSettings productSceneSettings,
            [InjectOptional] CameraInputHandler cameraInputHandler,
            IMgInputManager inputManager,
            Args args) : base(sceneManager, teakScene)
        {
            _productSceneSettings = productSceneSettings;
            _cameraInputHandler = cameraInputHandler;
            _inputManager = inputManager;

            _args = args;

            _axisPlane = new Plane(args.RotationAxis, args.RotationOrigin);
            // The initial angle is snapped with the dropped step, e.g. InitialDistance 47 with
            // step 15 gives round(3.13)=3, so 45.
            SetCurrentValue(_args.InitialDistance, false, true);
        }

        public override ObjectInteractions InteractionTypes
        {
            get { return ObjectInteractions.DragStart | ObjectInteractions.DragEnd | ObjectInteractions.DragTick; }
        }

        protected override object OnInteractionAutoAdvanced()
        {
            SetCurrentValue(_args.RotationDegrees, false, false);
            return null;
        }

        protected override void OnAttachInteraction(bool isRestored)
        {
            base.OnAttachInteraction(isRestored);

            if (!isRestored)
            {
                if (_args.AllTargets != null)
                {
                    _teakScene.BeginInteraction(_args.AllTargets, true);
                }
            }

            // Subscribed on every attach, restored or not, and added to _subscriptions.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(_subscriptions);
        }

        protected override void OnDetatchInteraction(bool isRestored)
        {
            base.OnDetatchInteraction(isRestored);

            if (!isRestored)
            {
                if (_args.AllTargets != null)
                {
                    _teakScene.CompleteInteraction(_args.AllTargets, true);
                }
            }
        }

        protected override void OnInteractionCancelled()
        {
            base.OnInteractionCancelled();
            // Cancelling mid-drag releases the camera lock and stops target animation.
            EndMove();
        }

        protected override void OnSaveState(TeakStateBuffer buffer)
        {
            base.OnSaveState(buffer);
            // The angle in degrees is the only saved value; restoring applies it without snapping.
            buffer.Write(_currentAxisPosition);
        }

        protected override void OnRestoreState(TeakStateBuffer buffer)
        {
            base.OnRestoreState(buffer);
            SetCurrentValue(buffer.ReadFloat(), false, false);
        }

        void OnSceneCameraChanged(IMtCamera camera)
        {
            _camera = camera;
        }

        public override float? CheckTargetPriority(MgRaycastHit raycastHit, out ITeakTransform target)
        {
            if (CheckTargetRaycasts(raycastHit, _args.AllTargets, out target))
            {
                return 0;
            }

            target = null;
            return null;
        }

        public override void OnDragStart(ITeakTransform target, IMgDragStartArgs args)
        {
            base.OnDragStart(target, args);

            // Check if the interaction was moved back into the teak environment
            if (args.IsUsed || args.DragSource == null || _productSceneSettings.Project.IsVrSelected)
            {
                return;
            }

            TryStartMove(args, target);
        }

        public override void OnDragTick(ITeakTransform target, IMgDragTickArgs args)
        {
            base.OnDragTick(target, args);

            if (_isMoving)
            {
                UpdateCurrentValue();
            }
        }

        public override void OnDragEnd(ITeakTransform target, IMgDragEndArgs args)
        {
            if (_interactedObject == null || _productSceneSettings.Project.IsVrSelected)
            {
                return;
            }

            if (_isMoving)
            {
                EndMove();

                // For example, with RotationDegrees 90 and thresholds 10 and 80, a drop at 5 goes
                // to 0 and one at 85 goes to 90, both completing the interaction. A drop at 40 is
                // snapped with the dropped step and the interaction stays open.
                if (_currentAxisPosition <= _args.StopWhenDroppedBelowDistance)
                {
                    SetCurrentValue(0, false, false);
                    SetInteractionComplete(null);
                }
                else if(_currentAxisPosition >= _args.StopWhenDroppedAboveDistance)
                {
                    SetCurrentValue(_args.RotationDegrees, false, false);
                    SetInteractionComplete(null);
                }
                else
                {
                    SetCurrentValue(_currentAxisPosition, false, true);
                }
            }
        }

        void UpdateCurrentValue()
        {
            var mousePosition = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, out bool isPositive);
            if (mousePosition == null)
            {
                return;
            }

            // Vectors from the origin to the previous and current hit points on the plane.
            var startMouseToCenterRay = _lastMousePosition - _args.RotationOrigin;
            var currentMouseToCenterRay = mousePosition.Value - _args.RotationOrigin;

            // Both forms give the angle the pointer turned about the axis on the plane, so the
            // targets follow the pointer from either side of the plane.
            var delta = isPositive
                ? Vector3.SignedAngle(currentMouseToCenterRay, startMouseToCenterRay, -_args.RotationAxis)
                : Vector3.SignedAngle(startMouseToCenterRay, currentMouseToCenterRay, _args.RotationAxis);

            _lastMousePosition = mousePosition.Value;

            // Allow it to exceed the start/end scale a bit at the end so that the user knows they hit the
            // bottom or top
            _desiredDragPosition = Mathf.Clamp(
                _desiredDragPosition + delta, -10, _args.RotationDegrees + 10);

            // The overshoot acts as a dead zone on the way back. With RotationDegrees 90 and the
            // desired angle at 100, turning back 5 degrees gives 95, but the value stays at 90
            // until the desired angle drops below 90.
            var actualDragPosition = Mathf.Clamp(
                _desiredDragPosition, 0, _args.RotationDegrees);

            SetCurrentValue(actualDragPosition, true, true);
        }

        void SetCurrentValue(float newValue, bool isMoving, bool snap)
        {
            if (snap)
            {
                if (isMoving)
                {
                    // Rounds to the nearest multiple of the step, with halves going away from
                    // zero, e.g. 37 with step 15 gives round(2.47)=2, so 30, while 37.5 gives
                    // round(2.5)=3, so 45.
                    newValue = (float)Math.Round(newValue / _args.SnapToDistanceWhenDragged, MidpointRounding.AwayFromZero)
                        * _args.SnapToDistanceWhenDragged;
                }
                else
                {
                    newValue = (float)Math.Round(newValue / _args.SnapToDistanceWhenDropped, MidpointRounding.AwayFromZero)
                        * _args.SnapToDistanceWhenDropped;
                }
            }

            // Clamped after snapping because rounding can pass the end, e.g. RotationDegrees 100
            // with step 15 rounds 100 to round(6.67)=7, giving 105, which is clamped to 100.
            _currentAxisPosition = Mathf.Clamp(newValue, 0, _args.RotationDegrees);
            _currentNormalizedPosition = _currentAxisPosition / _args.RotationDegrees;

            if (_args.PrimaryAnimation != null)
            {
                _args.PrimaryAnimation.SetNormalized(_currentNormalizedPosition);
            }

            if (_args.SecondaryAnimation != null)
            {
                _args.SecondaryAnimation.SetNormalized(_currentNormalizedPosition);
            }
        }

        void TryStartMove(IMgDragStartArgs args, ITeakTransform transform)
        {
            // Without a plane hit (no pointer position, or a ray that is parallel to the plane or
            // points away from it), the drag is left unused.
            var mousePosition = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera, out bool isPositive);
            if (mousePosition == null)
            {
                return;
            }

            ClearSelection();

            args.Use();

            _interactedObject = transform;
            _interactedObject.IsSelected = true;

            // The running angle starts from the current value, and this plane hit becomes the
            // first reference point.
            _desiredDragPosition = _currentAxisPosition;
            _lastMousePosition = mousePosition.Value;
            _isMoving = true;
            UpdateAnimationState(true);

            if (_cameraInputHandler != null && _movementLock == null)
            {
                _movementLock = _cameraInputHandler.DisableMovement();
            }
        }

        void EndMove()
        {
            // Has no effect when no drag is active, so both cancel and drop can call it.
            if (_isMoving)
            {
                if (_movementLock != null)
                {
                    _movementLock.Dispose();
                    _movementLock = null;
                }

                UpdateAnimationState(false);
                _interactedObject = null;

                _isMoving = false;
            }
        }

        void UpdateAnimationState(bool animating)
        {
            foreach (var selectedTransform in _args.AllTargets)
            {
                if (animating)
                {
                    selectedTransform.StartAnimation();
                }
                else
                {
                    selectedTransform.StopAnimation();
                }
            }
        }

        /// <summary>
        /// Returns the pointer ray's hit on _axisPlane and, through isPositive, which side of the
        /// plane the camera ray starts on; isPositive is false whenever no point is found.
        /// </summary>
        Vector3? TryFindMousePointOnPlane(IMgInputManager inputManager, Camera camera, out bool isPositive)
        {
            var viewportPosition = inputManager.TryGetPointerViewportPosition(camera);

            if (viewportPosition == null)
            {
                isPositive = false;
                return null;
            }

            var ray = camera.ViewportPointToRay(viewportPosition.Value);

            // Plane.Raycast returns false when the ray is parallel to the plane or the hit lies
            // behind the ray origin.
            if (!_axisPlane.Raycast(ray, out var distance))
            {
                isPositive = false;
                return null;
            }

            // GetSide is true on the side the normal points to; UpdateCurrentValue uses this to
            // flip how the angle is measured.
            isPositive = _axisPlane.GetSide(ray.origin);
            return ray.GetPoint(distance);
        }

        // The arguments to CreatePartnerFactory() and ctor must match
        public class Factory : PlaceholderFactory<Args, RotateOnAxisHandler>
        {}

        public class Args
        {
            public ITeakTransform[] AllTargets;

            public Vector3 RotationOrigin;
            public Vector3 RotationAxis;
            /// <summary>
            /// Full travel in degrees, which is also the divisor for the 0..1 fraction.
            /// </summary>
            public float RotationDegrees;

            public float InitialDistance;
            public float StopWhenDroppedBelowDistance;
            public float StopWhenDroppedAboveDistance;
            public float SnapToDistanceWhenDragged;
            public float SnapToDistanceWhenDropped;

            public TeakAnimation PrimaryAnimation;
            public TeakAnimation SecondaryAnimation;

            public TeakDelegate OnDragStart;
            public TeakDelegate OnDragTick;
            public TeakDelegate OnDragEnd;
        }
    }
}
