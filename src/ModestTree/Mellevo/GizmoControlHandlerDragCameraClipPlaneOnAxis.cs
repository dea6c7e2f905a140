/*
 * Lets the user drag either the near or the far clip-plane distance of a camera gizmo along an
 * on-screen axis, with instances reused from a pool. The base class turns mouse movement along the
 * axis into a signed scalar and passes it to ApplyDelta each update. This class adds that scalar
 * to the clip value captured at spawn and writes the clamped result into the chosen context. A
 * change operation is opened at spawn and disposed on despawn, when all per-drag state is cleared.
 */
using System;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerDragCameraClipPlaneOnAxis : GizmoControlHandlerDragPositionOnAxisBase,
        IPoolable<Camera, IEditContext, IEditContext, IEditContext, bool, Vector3>
    {
        /// <summary>
        /// Pool that Despawn returns this instance to; Zenject then calls OnDespawned.
        /// </summary>
        readonly Pool _pool;

        IEditContext _nearClipPlaneContext;
        IEditContext _farClipPlaneContext;

        IDisposable _changeOperation;

        float _startClipPlaneValue;
        /// <summary>
        /// SetDefaults leaves this flag alone because OnSpawned always overwrites it before
        /// anything reads it.
        /// </summary>
        bool _editNearClip;

        public GizmoControlHandlerDragCameraClipPlaneOnAxis(Pool pool)
        {
            _pool = pool;
            SetDefaults();
        }

        void SetDefaults()
        {
            _nearClipPlaneContext = null;
            _farClipPlaneContext = null;
            _changeOperation = null;
            _startClipPlaneValue = 0;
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

        /// <summary>
        /// Near is clamped to [0.001, far - 1], and the upper bound is applied last, so it wins if
        /// the two conflict. For example, near 0.3 and far 100 with delta 150 gives 150.3, which
        /// becomes 99. Far is only floored at near + 1, so far 100 with delta -200 and near 0.3
        /// gives 1.3.
        /// </summary>
        protected override void ApplyDelta(float value)
        {
            if (_editNearClip)
            {
                float newValue = _startClipPlaneValue + value;
                if (newValue < 0.001f)
                {
                    newValue = 0.001f;
                }
                if (newValue >= _farClipPlaneContext.GetValue<float>() - 1f)
                {
                    newValue = _farClipPlaneContext.GetValue<float>() - 1f;
                }
                _nearClipPlaneContext.Value = newValue;
            }
            else
            {
                float newValue = _startClipPlaneValue + value;
                if (newValue < _nearClipPlaneContext.GetValue<float>() + 1f)
                {
                    newValue = _nearClipPlaneContext.GetValue<float>() + 1f;
                }
                _farClipPlaneContext.Value = newValue;
            }
        }

        public void OnSpawned(
            Camera camera, IEditContext positionContext, IEditContext nearClipPlaneContext,
            IEditContext farClipPlaneContext, bool editNearClip, Vector3 axis)
        {
            // The contexts are null only after construction or OnDespawned, so this catches a
            // spawn on an instance that was never returned.
            Assert.IsNull(_nearClipPlaneContext);
            Assert.IsNull(_farClipPlaneContext);

            _nearClipPlaneContext = nearClipPlaneContext;
            _farClipPlaneContext = farClipPlaneContext;
            _editNearClip = editNearClip;

            base.OnSpawned(camera, positionContext.GetValue<Vector3>(), axis);

            // The start value comes from the plane being edited, so every delta is measured from
            // its value when the drag began.
            if (_editNearClip)
            {
                _startClipPlaneValue = nearClipPlaneContext.GetValue<float>();
                _changeOperation = _nearClipPlaneContext.BeginChange();
            }
            else
            {
                _startClipPlaneValue = farClipPlaneContext.GetValue<float>();
                _changeOperation = _farClipPlaneContext.BeginChange();
            }
        }

        public override void Despawn()
        {
            _pool.Despawn(this);
        }

        /// <summary>
        /// Its spawn parameters match OnSpawned in the same order.
        /// </summary>
        public class Pool : PoolableMemoryPool<
            Camera, IEditContext, IEditContext, IEditContext, bool, Vector3, GizmoControlHandlerDragCameraClipPlaneOnAxis>
        {
        }
    }
}
