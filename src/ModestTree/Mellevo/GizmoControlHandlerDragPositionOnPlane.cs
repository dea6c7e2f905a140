/*
 * Drags a 3D position freely within a plane through that position, using the plane normal given at
 * spawn. At spawn it stores the start position and the point where the mouse meets the plane, and
 * it opens a change operation only if that point exists. Each update it sets the position to the
 * start position plus the mouse point's offset from its start.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragPositionOnPlane : IPoolable<
        Camera, IEditContext, Vector3>, IGizmoControlHandler
    {
        readonly MgInputManager _inputManager;
        readonly Pool _pool;

        Vector3 _normal;
        Vector3 _startPosition;
        Vector3? _startPointOnPlane;

        IEditContext _positionContext;

        IDisposable _changeOperation;

        Camera _camera;

        public GizmoControlHandlerDragPositionOnPlane(
            MgInputManager inputManager,
            Pool pool)
        {
            _pool = pool;
            _inputManager = inputManager;

            SetDefaults();
        }

        Vector3 CurrentPosition
        {
            // It reads the live value, which changes while dragging.
            get
            {
                return _positionContext.GetValue<Vector3>();
            }
        }

        void SetDefaults()
        {
            _normal = Vector3.zero;
            _startPosition = Vector3.zero;
            _startPointOnPlane = null;

            _positionContext = null;
            _camera = null;

            _changeOperation = null;
        }

        public void Update()
        {
            if (_changeOperation == null)
            {
                return;
            }

            // The position moves only within the plane, so a plane through CurrentPosition with
            // the same normal is the same plane as at spawn.
            var mousePoint = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _normal, CurrentPosition);

            if (mousePoint == null)
            {
                return;
            }

            // _startPointOnPlane is non-null here because _changeOperation is set only when it was
            // found. For example, start position (1,0,1), start point (4,0,4) and mouse point
            // (6,0,3) give (3,0,0).
            var deltaResult = mousePoint.Value - _startPointOnPlane.Value;

            _positionContext.Value = _startPosition + deltaResult;
        }

        public void OnDespawned()
        {
            if (_changeOperation != null)
            {
                _changeOperation.Dispose();
            }

            _changeOperation = null;
            SetDefaults();
        }

        public void OnSpawned(Camera camera, IEditContext positionContext, Vector3 axis)
        {
            Assert.IsNull(_positionContext);

            _camera = camera;
            // The parameter named axis is used as the plane normal.
            _normal = axis;
            _positionContext = positionContext;

            _startPosition = CurrentPosition;

            _startPointOnPlane = GizmoHandlerUtil.TryFindMousePointOnPlane(_inputManager, _camera, _normal, CurrentPosition);

            if (_startPointOnPlane != null)
            {
                _changeOperation = _positionContext.BeginChange();
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }
        public class Pool : PoolableMemoryPool<
            Camera, IEditContext, Vector3, GizmoControlHandlerDragPositionOnPlane>
        {
        }
    }
}
