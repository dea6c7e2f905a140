/*
 * Rotates an edited value about a fixed axis for as long as one gizmo drag lasts. OnSpawned
 * records the start rotation, where the mouse first hits the plane perpendicular to the axis
 * through the current position, and an on-screen direction across the axis; it then opens a change
 * on the rotation context. OnDespawned disposes that change. Each Update picks either an angle
 * measured on that plane or a linear screen-space fallback. It writes the start rotation turned by
 * that angle, so the angle is the total since the drag began, not a per-frame increment.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragRotationOnAxis : IPoolable<
        GizmoControl, Camera, IEditContext, IEditContext, Vector3>
       ,IGizmoControlHandler
    {
        readonly Pool _pool;
        readonly Settings _settings;
        readonly MgInputManager _inputManager;
        readonly Gizmo3dUserSettings _userSettings;

        /// <summary>
        /// May be null; CurrentPosition then uses the world origin.
        /// </summary>
        IEditContext _positionContext;

        IEditContext _rotationContext;
        /// <summary>
        /// Handle from BeginChange, held for the whole drag and disposed in OnDespawned. OnSpawned
        /// asserts that it is null.
        /// </summary>
        IDisposable _changeOperation;

        GizmoControl _control;

        Camera _camera;
        Vector3 _axis;
        Vector2 _movementDir;
        Vector2 _startMousePos;

        /// <summary>
        /// Null when the mouse ray missed the plane at spawn.
        /// </summary>
        Vector3? _startPointOnPlane;
        Vector3 _startRelativeAnglePosition;
        Vector3 _lastRelativeAnglePosition;

        Quaternion _startRotation;

        public GizmoControlHandlerDragRotationOnAxis(
            Pool pool,
            Settings settings,
            MgInputManager inputManager,
            Gizmo3dUserSettings userSettings)
        {
            _pool = pool;

            _settings = settings;
            _inputManager = inputManager;
            _userSettings = userSettings;

            SetDefaults();
        }

        Quaternion CurrentRotation
        {
            get
            {
                return _rotationContext.GetValue<Quaternion>();
            }
        }

        Vector3 CurrentPosition
        {
            get
            {
                if (_positionContext == null)
                {
                    return Vector3.zero;
                }

                return _positionContext.GetValue<Vector3>();
            }
        }

        void SetDefaults()
        {
            _camera = null;
            _changeOperation = null;
            _startPointOnPlane = null;
        }

        public void Update()
        {
            // Nothing changes while the mouse is outside this camera's viewport.
            if (!IsMouseInsideViewport())
            {
                return;
            }

            var positionOnAxis = GizmoHandlerUtil.TryFindMousePointOnPlane(
                _inputManager, _camera, _axis, CurrentPosition);

            if (positionOnAxis != null)
            {
                var deltaFromCenter = positionOnAxis.Value - CurrentPosition;
                var cameraDirection = (_camera.transform.position - CurrentPosition).normalized;

                // With a unit axis this dot is the cosine between the view direction and the axis,
                // and the next value is 1 - |cos|. Example: cos 0.5 gives 0.5, so the plane method
                // is used; cos 0.05 gives 0.95, so the linear fallback is used. That happens when
                // the axis lies nearly across the view and the plane is seen almost edge-on.
                var cosineBetweenCameraAndAxis = Vector3.Dot(cameraDirection, _axis);
                var angleBetweenCameraAndAxis = 1f - Mathf.Abs(cosineBetweenCameraAndAxis);

                if (angleBetweenCameraAndAxis < 0.9f)
                {
                    // Signed angle in degrees from the start offset to the current offset, with
                    // the sign taken around the axis.
                    ApplyDeltaAngle(Vector3.SignedAngle(
                        _startRelativeAnglePosition, deltaFromCenter, _axis));
                    _lastRelativeAnglePosition = deltaFromCenter;
                }
                else
                {
                    // Use linear movement
                    ApplyDeltaAngle(GetLinearRotationDelta());
                }
            }
        }

        bool IsMouseInsideViewport()
        {
            return _inputManager.TryGetMouseViewportPosition(_camera).HasValue;
        }

        /// <summary>
        /// Projects the mouse movement since drag start onto _movementDir and signs it by its
        /// direction. Example: 40 units along the direction with a ratio of 0.5 gives 20 degrees;
        /// 40 units the other way gives -20.
        /// </summary>
        float GetLinearRotationDelta()
        {
            var displacement = Vector3.Project(
                UnityEngine.Input.mousePosition.ToVector2() - _startMousePos, _movementDir);

            return ((Vector2.Dot(_movementDir, displacement) > 0) ? 1 : -1)
                * displacement.magnitude * _settings.ScreenMouseDeltaToThetaRatio;
        }

        void ApplyDeltaAngle(float delta)
        {
            // Both branches compose with _startRotation. The turn about the axis is multiplied on
            // the left, so it is applied after the start rotation.
            if (_userSettings.AngleSnap)
            {
                _rotationContext.Value =
                    Quaternion.AngleAxis(GetSnappedAngle(delta), _axis)
                        * _startRotation;
            }
            else
            {
                _rotationContext.Value =
                    Quaternion.AngleAxis(delta, _axis)
                        * _startRotation;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of the step. Example: step 15 and angle 22 gives
        /// RoundToInt(1.47) = 1, so 15; angle 23 gives 2, so 30.
        /// </summary>
        float GetSnappedAngle(float angle)
        {
            var step = _userSettings.AngleSnapValue;
            return Mathf.RoundToInt(angle / step) * step;
        }

        public void OnDespawned()
        {
            if (_changeOperation != null)
            {
                // Ends the change opened in OnSpawned before SetDefaults nulls the field.
                _changeOperation.Dispose();
                _changeOperation = null;
            }

            SetDefaults();
        }

        public void OnSpawned(GizmoControl control, Camera camera, IEditContext positionContext,
            IEditContext rotationContext, Vector3 axis)
        {
            // A non-null operation here means the instance was spawned again without being
            // despawned.
            Assert.IsNull(_changeOperation);

            _control = control;
            _axis = axis;
            _positionContext = positionContext;
            _rotationContext = rotationContext;

            _camera = camera;
            // Read before any change is made, so every later rotation is relative to the value at
            // drag start.
            _startRotation = CurrentRotation;

            _startPointOnPlane = GizmoHandlerUtil.TryFindMousePointOnPlane(
                _inputManager, _camera, _axis, CurrentPosition);

            if (_startPointOnPlane != null)
            {
                _startRelativeAnglePosition = _startPointOnPlane.Value - CurrentPosition;
                _lastRelativeAnglePosition = _startRelativeAnglePosition;
            }

            // Projects the position and a far point on the axis into viewport space. Swapping the
            // components as (y, -x) gives the on-screen direction perpendicular to the projected
            // axis, which the linear fallback measures along.
            var center = camera.WorldToViewportPoint(CurrentPosition);
            var end = camera.WorldToViewportPoint(CurrentPosition + 1000 * axis);
            var dragDir = (end - center).normalized;
            _movementDir = new Vector2(dragDir.y, -dragDir.x);

            // Screen pixel coordinates, matching the mouse position read in
            // GetLinearRotationDelta.
            _startMousePos = UnityEngine.Input.mousePosition;

            // Opened last, after all start values have been read from the contexts.
            _changeOperation = rotationContext.BeginChange();
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Degrees of rotation per unit of mouse movement along _movementDir in the linear
            /// fallback.
            /// </summary>
            public float ScreenMouseDeltaToThetaRatio;
        }

        public class Pool : PoolableMemoryPool<GizmoControl, Camera, IEditContext, IEditContext,
            Vector3, GizmoControlHandlerDragRotationOnAxis>
        {
        }
    }
}
