/*
 * Scales an edited value by dragging a control along an axis. A mouse ray cannot be made to hit a
 * line, so OnSpawned intersects the ray with two planes given by normal1 and normal2, projects
 * each hit onto the axis, and keeps the one whose plane is nearer the camera, or the only one hit.
 * It then records the start scale, the grab offset and the start distance, and opens a change on
 * the scale context. Update repeats the projection on the kept plane, moves the control to follow,
 * and scales by current distance over start distance.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragScaleOnAxis
        : IPoolable<GizmoControl, Camera, IEditContext, IEditContext, Vector3, Vector3, Vector3, int>
        
       ,IGizmoControlHandler
    {
        readonly Gizmo3dUserSettings _gizmoModel;
        readonly Settings _settings;
        readonly Pool _pool;
        readonly MgInputManager _inputManager;

        Vector3 _axis;
        /// <summary>
        /// Normals of the two candidate drag planes through the current position.
        /// </summary>
        Vector3 _planeNormal1;
        Vector3 _planeNormal2;

        Vector3 _startScale;
        /// <summary>
        /// Offset from the control's position to the grabbed point on the axis, so the control
        /// keeps its grab point instead of snapping its origin to the mouse.
        /// </summary>
        Vector3 _handleOffset;

        /// <summary>
        /// Distance from the position to the grabbed point at start; the divisor of the scale
        /// ratio.
        /// </summary>
        float _originalDistance;

        /// <summary>
        /// After OnSpawned, at most one of these is non-null, and that one picks the plane Update
        /// uses.
        /// </summary>
        Vector3? _startPointOnAxis1;
        Vector3? _startPointOnAxis2;

        Transform _controlTransform;

        IEditContext _scaleContext;
        IEditContext _positionContext;

        Camera _camera;

        // Transaction data
        IDisposable _changeOperation;
        /// <summary>
        /// Component index used with the Vector3 indexer, 0 for x, 1 for y, 2 for z, in non-uniform
        /// mode.
        /// </summary>
        int _scaleAxis;

        public GizmoControlHandlerDragScaleOnAxis(
            MgInputManager inputManager,
            Pool pool,
            Settings settings,
            Gizmo3dUserSettings gizmoModel)
        {
            _gizmoModel = gizmoModel;
            _settings = settings;
            _pool = pool;
            _inputManager = inputManager;

            SetDefaults();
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
            _scaleAxis = 0;
            _axis = Vector3.zero;
            _startScale = Vector3.one;
            _startPointOnAxis1 = null;
            _startPointOnAxis2 = null;
            _scaleContext = null;
            _camera = null;
            _changeOperation = null;
        }

        public void Update()
        {
            // Null when neither plane was hit at spawn, so no change was opened and dragging does
            // nothing.
            if (_changeOperation == null)
            {
                return;
            }

            if (_startPointOnAxis1 != null)
            {
                var currentPointOnPlane = GizmoHandlerUtil.TryFindMousePointOnPlane(
                    _inputManager, _camera, _planeNormal1, CurrentPosition);

                if (currentPointOnPlane == null)
                {
                    return;
                }

                // The plane point was checked above, so this result is not null.
                var currentPointOnAxis = GizmoHandlerUtil.TryFindPointOnLine(
                    CurrentPosition,
                    _axis,
                    currentPointOnPlane);

                _controlTransform.position = currentPointOnAxis.Value - _handleOffset;

                // Distance is unsigned, so dragging through the centre and out the other side
                // makes the scale grow again rather than go negative.
                var distance = Vector3.Distance(CurrentPosition, currentPointOnAxis.Value);

                // Example: start distance 2 and current distance 3 give a multiplier of 1.5.
                var multiplier = distance / _originalDistance;

                if (_gizmoModel.ScaleUniformly)
                {
                    // Example: start scale (1, 2, 1) with multiplier 1.5 gives (1.5, 3, 1.5).
                    var finalMult = Vector3.one * multiplier;
                    _scaleContext.Value = new Vector3(
                        _startScale.x * finalMult.x,
                        _startScale.y * finalMult.y,
                        _startScale.z * finalMult.z);
                }
                else
                {
                    // Only the chosen component changes. Example: _scaleAxis 1, multiplier 1.5 and
                    // start (1, 2, 1) give (1, 3, 1).
                    var finalMult = Vector3.one;
                    finalMult[_scaleAxis] *= multiplier;

                    _scaleContext.Value = new Vector3(
                        _startScale.x * finalMult.x,
                        _startScale.y * finalMult.y,
                        _startScale.z * finalMult.z);
                }
            }
            else if (_startPointOnAxis2 != null)
            {
                // Same steps as the first branch, on the second plane.
                var currentPointOnPlane = GizmoHandlerUtil.TryFindMousePointOnPlane(
                    _inputManager, _camera, _planeNormal2, CurrentPosition);

                if (currentPointOnPlane == null)
                {
                    return;
                }

                var currentPointOnAxis = GizmoHandlerUtil.TryFindPointOnLine(
                    CurrentPosition,
                    _axis,
                    currentPointOnPlane);

                _controlTransform.position = currentPointOnAxis.Value - _handleOffset;

                var distance = Vector3.Distance(CurrentPosition, currentPointOnAxis.Value);

                var multiplier = distance / _originalDistance;

                if (_gizmoModel.ScaleUniformly)
                {
                    var finalMult = Vector3.one * multiplier;
                    _scaleContext.Value = new Vector3(
                        _startScale.x * finalMult.x,
                        _startScale.y * finalMult.y,
                        _startScale.z * finalMult.z);
                }
                else
                {
                    var finalMult = Vector3.one;
                    finalMult[_scaleAxis] *= multiplier;

                    _scaleContext.Value = new Vector3(
                        _startScale.x * finalMult.x,
                        _startScale.y * finalMult.y,
                        _startScale.z * finalMult.z);
                }
            }
        }

        public void OnDespawned()
        {
            if (_changeOperation != null)
            {
                // Ends the change opened in OnSpawned.
                _changeOperation.Dispose();
            }

            _changeOperation = null;
            SetDefaults();
        }

        public void OnSpawned(GizmoControl control, Camera camera, IEditContext positionContext,
            IEditContext scaleContext, Vector3 axis, Vector3 normal1, Vector3 normal2, int scaleAxis)
        {
            // _scaleContext is cleared by SetDefaults, so a non-null value means the instance was
            // spawned again without being despawned.
            Assert.IsNull(_scaleContext);

            _controlTransform = control.transform;

            _camera = camera;
            _axis = axis;
            _scaleAxis = scaleAxis;
            _scaleContext = scaleContext;
            _positionContext = positionContext;

            _planeNormal1 = normal1;
            _planeNormal2 = normal2;

            // Both planes are tried because the mouse ray may miss one of them.
            var currentPointOnPlane1 = GizmoHandlerUtil.TryFindMousePointOnPlane(
                _inputManager, _camera, _planeNormal1, CurrentPosition);

            var currentPointOnPlane2 = GizmoHandlerUtil.TryFindMousePointOnPlane(
                _inputManager, _camera, _planeNormal2, CurrentPosition);

            if (currentPointOnPlane1 != null)
            {
                _startPointOnAxis1 = GizmoHandlerUtil.TryFindPointOnLine(
                    CurrentPosition,
                    _axis,
                    currentPointOnPlane1.Value);
            }
            else
            {
                _startPointOnAxis1 = null;
            }

            if (currentPointOnPlane2 != null)
            {
                _startPointOnAxis2 = GizmoHandlerUtil.TryFindPointOnLine(
                    CurrentPosition,
                    _axis,
                    currentPointOnPlane2.Value);
            }
            else
            {
                _startPointOnAxis2 = null;
            }

            // Read before any change is opened, so every later write is relative to this value.
            _startScale = _scaleContext.GetValue<Vector3>();

            // Choose the plane that is closest to the camera to start the drag
            // This ensures no jump in behaviour when the handler is selected
            if (_startPointOnAxis1 != null)
            {
                // Nullable distances: in C#, a comparison with null is false. If distance1 is
                // null, plane 1 is not kept here and plane 2 is used below.
                var distance1 = GizmoHandlerUtil.TryGetDistanceFromPointToPlane(
                    _camera.transform.position, _planeNormal1, CurrentPosition);

                var distance2 = GizmoHandlerUtil.TryGetDistanceFromPointToPlane(
                    _camera.transform.position, _planeNormal2, CurrentPosition);

                // Keeps plane 1 when it is nearer the camera than plane 2, or when plane 2 was not
                // hit.
                if (_startPointOnAxis2 == null || distance1 < distance2)
                {
                    _startPointOnAxis2 = null;
                    _handleOffset = _startPointOnAxis1.Value - _controlTransform.position;
                    _originalDistance = Vector3.Distance(CurrentPosition, _startPointOnAxis1.Value);
                    _changeOperation = _scaleContext.BeginChange();
                    return;
                }
            }

            // Reached when plane 1 was missed or plane 2 is nearer the camera.
            if (_startPointOnAxis2 != null)
            {
                _startPointOnAxis1 = null;
                _handleOffset = _startPointOnAxis2.Value - _controlTransform.position;
                _originalDistance = Vector3.Distance(CurrentPosition, _startPointOnAxis2.Value);
                _changeOperation = _scaleContext.BeginChange();
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        [Serializable]
        public class Settings
        {
            public float ScaleDistanceRatio;
        }

        public class Pool : PoolableMemoryPool<GizmoControl, Camera,
            IEditContext, IEditContext, Vector3, Vector3, Vector3, int, GizmoControlHandlerDragScaleOnAxis>
        {
        }
    }
}
