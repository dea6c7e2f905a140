/*
 * Moves a 3D position along a single axis by intersecting the mouse ray with one of two planes
 * through the current position, each given by a normal. At spawn it records, for each plane, where
 * the mouse hit maps onto the axis. Each update it picks a plane by comparing the distances from
 * the camera position to each plane. It then sets the position to the start position plus the axis
 * offset between the current mouse mapping and the recorded one. If neither plane was hit at
 * spawn, no change operation is opened and Update does nothing.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragPositionOnAxis : IPoolable<
        GizmoControl, Camera, IEditContext, Vector3, Vector3, Vector3>, IGizmoControlHandler
    {
        readonly MgInputManager _inputManager;
        readonly Pool _pool;

        Vector3 _axis;
        Vector3 _planeNormal1;
        Vector3 _planeNormal2;
        Vector3 _startPosition;
        /// <summary>
        /// Start mapping of the mouse onto the axis via plane one; null when the mouse missed that
        /// plane at spawn, which keeps plane one from being used.
        /// </summary>
        Vector3? _startPointOnAxis1;
        Vector3? _startPointOnAxis2;

        Transform _controlTransform;

        IEditContext _positionContext;

        IDisposable _changeOperation;

        Camera _camera;

        public GizmoControlHandlerDragPositionOnAxis(
            MgInputManager inputManager,
            Pool pool)
        {
            _inputManager = inputManager;
            _pool = pool;

            SetDefaults();
        }

        Vector3 CurrentPosition
        {
            get
            {
                return _positionContext.GetValue<Vector3>();
            }
        }

        void SetDefaults()
        {
            _changeOperation = null;
            _positionContext = null;

            _axis = Vector3.zero;
            _startPosition = Vector3.zero;
        }

        public void OnDespawned()
        {
            if (_changeOperation != null)
            {
                _changeOperation.Dispose();
            }
            SetDefaults();
        }

        /// <summary>
        /// The change operation exists only if at least one start point was found, so this guard
        /// also protects the .Value reads below.
        /// </summary>
        public void Update()
        {
            if (_changeOperation == null)
            {
                return;
            }

            var distanceFromPlane1 = GizmoHandlerUtil.TryGetDistanceFromPointToPlane(_camera.transform.position, _planeNormal1, CurrentPosition);
            var distanceFromPlane2 = GizmoHandlerUtil.TryGetDistanceFromPointToPlane(_camera.transform.position, _planeNormal2, CurrentPosition);

            // With both start points present, the plane with the smaller camera distance is used.
            // Equal distances fail both comparisons and fall through to the single-plane branches,
            // which prefer plane one.
            if (_startPointOnAxis1 != null && _startPointOnAxis2 != null && distanceFromPlane1 < distanceFromPlane2)
            {
                UpdatePositionContextUsingPlaneOne();
            }
            else if (_startPointOnAxis1 != null && _startPointOnAxis2 != null && distanceFromPlane1 > distanceFromPlane2)
            {
                UpdatePositionContextUsingPlaneTwo();
            }
            else if (_startPointOnAxis1 != null)
            {
                UpdatePositionContextUsingPlaneOne();
            }
            else if (_startPointOnAxis2 != null)
            {
                UpdatePositionContextUsingPlaneTwo();
            }
        }

        void UpdatePositionContextUsingPlaneOne()
        {
            var mousePoint = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _planeNormal1, CurrentPosition);

            if (mousePoint == null)
            {
                return;
            }

            // The position only ever moves along _axis, so the line through CurrentPosition stays
            // the same line as at spawn.
            var currentPointOnAxis = GizmoHandlerUtil.TryFindPointOnLine(CurrentPosition, _axis, mousePoint);

            // The offset is taken from the values at press time, not the previous frame, so the
            // result depends only on where the mouse started and where it is now. For example,
            // start (0,0,0), start axis point (2,0,0) and current axis point (5,0,0) give (3,0,0).
            _positionContext.Value = _startPosition + (currentPointOnAxis.Value - _startPointOnAxis1.Value);
        }

        void UpdatePositionContextUsingPlaneTwo()
        {
            var mousePoint = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _planeNormal2, CurrentPosition);

            if (mousePoint == null)
            {
                return;
            }

            var currentPointOnAxis = GizmoHandlerUtil.TryFindPointOnLine(CurrentPosition, _axis, mousePoint);

            _positionContext.Value = _startPosition + (currentPointOnAxis.Value - _startPointOnAxis2.Value);
        }

        public void OnSpawned(
            GizmoControl control, Camera camera, IEditContext positionContext,
            Vector3 axis, Vector3 normal1, Vector3 normal2)
        {
            Assert.IsNull(_positionContext);

            _controlTransform = control.transform;
            _positionContext = positionContext;
            _camera = camera;

            _axis = axis;
            _planeNormal1 = normal1;
            _planeNormal2 = normal2;

            // The start position is captured before any write, and it is the base for every later
            // offset.
            _startPosition = CurrentPosition;

            var mousePoint1 = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _planeNormal1, CurrentPosition);
            var mousePoint2 = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _planeNormal2, CurrentPosition);

            if (mousePoint1 != null)
            {
                _startPointOnAxis1 = GizmoHandlerUtil.TryFindPointOnLine(CurrentPosition, _axis, mousePoint1.Value);
            }
            else
            {
                _startPointOnAxis1 = null;
            }

            if (mousePoint2 != null)
            {
                _startPointOnAxis2 = GizmoHandlerUtil.TryFindPointOnLine(CurrentPosition, _axis, mousePoint2.Value);
            }
            else
            {
                _startPointOnAxis2 = null;
            }

            // Without a start point on either plane the handler stays inert until it is despawned.
            if (_startPointOnAxis1 != null || _startPointOnAxis2 != null)
            {
                _changeOperation = positionContext.BeginChange();
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public class Pool : PoolableMemoryPool<
            GizmoControl, Camera, IEditContext, Vector3, Vector3, Vector3, GizmoControlHandlerDragPositionOnAxis>
        {
        }
    }
}
