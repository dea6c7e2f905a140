/*
 * Turns a pointer drag into a position along the straight segment from AxisStart to AxisEnd, and
 * drives up to two animations with that position as a 0..1 fraction. Drag start projects the
 * pointer onto the axis and stores that distance and the current position as anchors. Each tick
 * offsets the stored position by how far the pointer has moved since then, clamps it to the
 * segment and snaps it. Drag end either forces the value to one end and completes the interaction,
 * or snaps it to the dropped step and keeps waiting. Only the axis position is saved, and
 * restoring re-applies it to the animations.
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
    public class DragOnAxisHandler : TeakInteractionHandlerBase, ITeakAwaitable
    {
        readonly ModestTree.Common.ProductSceneSettings _productSceneSettings;
        readonly CameraInputHandler _cameraInputHandler;
        readonly IMgInputManager _inputManager;
        readonly Args _args;

        IDisposable _movementLock;
        /// <summary>
        /// True from a successful TryStartMove until EndMove; it gates tick updates and chooses
        /// which snap step is used.
        /// </summary>
        bool _isMoving;

        /// <summary>
        /// Distance from AxisStart in world units, kept within 0.._axisTotalLength by
        /// SetCurrentValue; it is the only value written to the saved state.
        /// </summary>
        float _currentAxisPosition;
        float _currentNormalizedPosition;
        float _axisTotalLength;

        /// <summary>
        /// Anchors taken at drag start: the value at that moment and the pointer's projected
        /// distance along the axis. Ticks measure movement against these, not frame to frame.
        /// </summary>
        float _startAxisPosition;
        float _startMousePosition;

        /// <summary>
        /// Transform the active drag started on; null means no drag started here, and OnDragEnd
        /// then ignores the event.
        /// </summary>
        ITeakTransform _interactedObject;

        public DragOnAxisHandler(
            SceneManager sceneManager,
            TeakScene teakScene,
            ModestTree.Common.ProductSceneSettings productSceneSettings,
            [InjectOptional] CameraInputHandler cameraInputHandler,
            IMgInputManager inputManager,
            Args args)
            : base(sceneManager, teakScene)
        {
            _productSceneSettings = productSceneSettings;
            _cameraInputHandler = cameraInputHandler;
            _inputManager = inputManager;

            _args = args;

            // Computed once. If AxisStart equals AxisEnd this is 0, and SetCurrentValue pins every
            // value to 0.
            _axisTotalLength = Vector3.Distance(_args.AxisStart, _args.AxisEnd);
            // The initial value is snapped with the dropped step, e.g. InitialDistance 0.37 with
            // SnapToDistanceWhenDropped 0.1 gives round(3.7)=4, so 0.4.
            SetCurrentValue(_args.InitialDistance, false, true);
        }

        public override ObjectInteractions InteractionTypes
        {
            get { return ObjectInteractions.DragStart | ObjectInteractions.DragEnd | ObjectInteractions.DragTick; }
        }

        protected override object OnInteractionAutoAdvanced()
        {
            SetCurrentValue(_axisTotalLength, false, false);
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

        protected override void OnSaveState(TeakStateBuffer buffer)
        {
            base.OnSaveState(buffer);
            // Only the axis position is written after the base data; OnRestoreState reads back
            // exactly one float in the same order.
            buffer.Write(_currentAxisPosition);
        }

        protected override void OnRestoreState(TeakStateBuffer buffer)
        {
            base.OnRestoreState(buffer);
            SetCurrentValue(buffer.ReadFloat(), false, false);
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
            // Check if the interaction was moved back into the teak environment
            if (args.IsUsed || args.DragSource == null || _productSceneSettings.Project.IsVrSelected)
            {
                return;
            }

            if (target != null)
            {
                TryStartMove(args, target);
            }
        }

        public override void OnDragTick(ITeakTransform target, IMgDragTickArgs args)
        {
            base.OnDragTick(target, args);
            if (_isMoving)
            {
                UpdateCurrentValue();
            }
        }

        void UpdateCurrentValue()
        {
            // Movement is measured against the drag-start anchors, e.g. anchors 0.5 (value) and
            // 1.2 (pointer) with the pointer now at 1.5 give 0.5 + 1.5 - 1.2 = 0.8, then clamped
            // to the segment.
            var mousePosition = TryGetMouseDistanceOnRay(_inputManager, _teakScene.MainCamera.UnityCamera);
            if (mousePosition == null)
            {
                return;
            }

            var newPosition = Mathf.Clamp(
                _startAxisPosition + mousePosition.Value - _startMousePosition, 0, _axisTotalLength);

            // _isMoving picks the snap step: true during ticks, false when called from OnDragEnd
            // after EndMove has run.
            SetCurrentValue(newPosition, _isMoving, true);
        }

        void SetCurrentValue(float newValue, bool isMoving, bool snap)
        {
            if (snap)
            {
                if (isMoving)
                {
                    // Rounds to the nearest multiple of the step, with halves going away from
                    // zero, e.g. 0.83 with step 0.25 gives round(3.32)=3, so 0.75, and 0.125 gives
                    // round(0.5)=1, so 0.25.
                    newValue = (float)Math.Round(newValue / _args.SnapToDistanceWhenDragged, MidpointRounding.AwayFromZero)
                        * _args.SnapToDistanceWhenDragged;
                }
                else
                {
                    newValue = (float)Math.Round(newValue / _args.SnapToDistanceWhenDropped, MidpointRounding.AwayFromZero)
                        * _args.SnapToDistanceWhenDropped;
                }
            }

            if (_axisTotalLength > 0)
            {
                // Clamped again after snapping because rounding can pass the segment end, e.g. a
                // length of 1.0 with step 0.4 rounds 1.0 to round(2.5)=3, giving 1.2, which is
                // clamped back to 1.0.
                _currentAxisPosition = Mathf.Clamp(newValue, 0, _axisTotalLength);
                _currentNormalizedPosition = _currentAxisPosition / _axisTotalLength;
            }
            else
            {
                _currentAxisPosition = 0;
                _currentNormalizedPosition = 0;
            }

            if (_args.PrimaryAnimation != null)
            {
                _args.PrimaryAnimation.SetNormalized(_currentNormalizedPosition);
            }

            if (_args.SecondaryAnimation != null)
            {
                _args.SecondaryAnimation.SetNormalized(_currentNormalizedPosition);
            }
        }

        public override void OnDragEnd(ITeakTransform target, IMgDragEndArgs args)
        {
            base.OnDragEnd(target, args);

            if (_interactedObject == null || _productSceneSettings.Project.IsVrSelected)
            {
                return;
            }

            if (_isMoving)
            {
                EndMove();
                // Dropping near either end moves the value fully to that end and completes the
                // interaction. For example, on a 1.0 axis with thresholds 0.1 and 0.9, a drop at
                // 0.05 goes to 0 and one at 0.95 goes to 1.0, while a drop at 0.5 leaves the
                // interaction open.
                if (_currentAxisPosition <= _args.StopWhenDroppedBelowDistance)
                {
                    SetCurrentValue(0, false, false);
                    SetInteractionComplete(null);
                }
                else if(_currentAxisPosition >= _args.StopWhenDroppedAboveDistance)
                {
                    SetCurrentValue(_axisTotalLength, false, false);
                    SetInteractionComplete(null);
                }
                else
                {
                    // _isMoving is already false here, so this applies the dropped snap step.
                    UpdateCurrentValue();
                }
            }
        }

        void TryStartMove(IMgDragStartArgs args, ITeakTransform transform)
        {
            var mousePosition = TryGetMouseDistanceOnRay(_inputManager, _teakScene.MainCamera.UnityCamera);
            if (mousePosition == null)
            {
                return;
            }

            ClearSelection();

            // Marks the event as used, so code that checks args.IsUsed, as OnDragStart here does,
            // skips it.
            args.Use();

            _interactedObject = transform;
            _startMousePosition = mousePosition.Value;
            _startAxisPosition = _currentAxisPosition;
            _interactedObject.IsSelected = true;

            _isMoving = true;
            UpdateAnimationState(true);

            if (_cameraInputHandler != null && _movementLock == null)
            {
                _movementLock = _cameraInputHandler.DisableMovement();
            }
        }

        void EndMove()
        {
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
        /// Projects the pointer onto the axis. It passes the camera ray through the pointer and the
        /// axis ray to RayUtil.GetClosestPointsBetweenRays and returns the axis-ray distance from
        /// AxisStart, or null when the pointer has no viewport position. The result can be below 0
        /// or beyond the segment end; callers clamp it.
        /// </summary>
        float? TryGetMouseDistanceOnRay(IMgInputManager inputManager, Camera camera)
        {
            var viewportPosition = inputManager.TryGetPointerViewportPosition(camera);

            if (viewportPosition == null)
            {
                return null;
            }

            var rayStartPoint = _args.AxisStart;
            // Normalizing the direction keeps the returned distance in world units, so it can be
            // compared with _axisTotalLength.
            var rayDirection = (_args.AxisEnd - _args.AxisStart).normalized;

            var mouseRay = camera.ViewportPointToRay(viewportPosition.Value);
            var axisRay = new Ray(rayStartPoint, rayDirection);

            float mouseRayDistance, axisRayDistance;
            RayUtil.GetClosestPointsBetweenRays(mouseRay, axisRay, out mouseRayDistance, out axisRayDistance);
            return axisRayDistance;
        }

        // The arguments to CreatePartnerFactory() and ctor must match
        public class Factory : PlaceholderFactory<Args, DragOnAxisHandler>
        {
        }

        public class Args
        {
            public ITeakTransform[] AllTargets;

            public Vector3 AxisStart;
            public Vector3 AxisEnd;

            public float InitialDistance;
            /// <summary>
            /// Drop thresholds in world units: at or below the first, the value goes to 0; at or
            /// above the second, it goes to the axis end; anywhere in between, the interaction
            /// continues.
            /// </summary>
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
