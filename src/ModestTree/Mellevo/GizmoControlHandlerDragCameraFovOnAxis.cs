/*
 * Lets the user drag a camera gizmo's field of view along an on-screen axis, using the shared
 * axis-drag base class and a pool. Each update the base class reports a signed distance along the
 * axis, which this class adds to the FOV captured at spawn. The change operation opened at spawn
 * is disposed on despawn.
 */
using System;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragCameraFovOnAxis : GizmoControlHandlerDragPositionOnAxisBase,
        IPoolable<Camera, IEditContext, IEditContext, Vector3>
    {
        readonly Pool _pool;

        IEditContext _fovContext;

        IDisposable _changeOperation;

        float _fovStartValue;

        public GizmoControlHandlerDragCameraFovOnAxis(Pool pool)
        {
            _pool = pool;
            SetDefaults();
        }

        void SetDefaults()
        {
            _fovContext = null;
            _changeOperation = null;
            _fovStartValue = 0;
        }

        public override void OnDespawned()
        {
            if (_changeOperation != null)
            {
                _changeOperation.Dispose();
            }
            SetDefaults();
            base.OnDespawned();
        }

        protected override void ApplyDelta(float value)
        {
            // The absolute value mirrors the FOV at zero instead of clamping it. For example, a
            // start of 60 with delta -75 gives -15, so 15 is written.
            _fovContext.Value = Mathf.Abs(_fovStartValue + value);
        }

        public void OnSpawned(Camera camera, IEditContext positionContext, IEditContext fovContext, Vector3 axis)
        {
            Assert.IsNull(_fovContext);

            // The FOV is read before the drag begins, so deltas are relative to the value at press
            // time, not to the previous frame.
            _fovStartValue = fovContext.GetValue<float>();
            _fovContext = fovContext;

            base.OnSpawned(camera, positionContext.GetValue<Vector3>(), axis);

            _changeOperation = fovContext.BeginChange();
        }

        public override void Despawn()
        {
            _pool.Despawn(this);
        }

        public class Pool : PoolableMemoryPool<
            Camera, IEditContext, IEditContext, Vector3, GizmoControlHandlerDragCameraFovOnAxis>
        {
        }
    }
}
