/*
 * Base class for handlers that turn mouse motion along one axis into a single signed number.
 * OnSpawned records where the mouse meets the axis through the given start position. Each Update
 * measures the mouse's signed displacement along the axis from that point and passes it to the
 * subclass's ApplyDelta. If no start point was found, Update does nothing.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public abstract class GizmoControlHandlerDragPositionOnAxisBase : IGizmoControlHandler
    {
        MgInputManager _inputManager;
        Vector3 _axis;
        Vector3? _startPointOnAxis;

        Camera _camera;

        /// <summary>
        /// Method injection supplies the input manager after construction, so subclass constructors
        /// take only their pool.
        /// </summary>
        [Inject]
        public void Construct(MgInputManager inputManager)
        {
            _inputManager = inputManager;
            SetDefaults();
        }

        void SetDefaults()
        {
            _axis = Vector3.zero;
            _startPointOnAxis = null;

            _camera = null;
        }

        public void Update()
        {
            // A null start point means the mouse ray missed the axis at spawn.
            if (_startPointOnAxis == null)
            {
                return;
            }

            // The delta is always measured from the fixed start point, so subclasses add it to
            // their own start values instead of accumulating it.
            var delta = GizmoHandlerUtil.TryFindMouseDeltaOnRay(_inputManager, _camera, _startPointOnAxis.Value, _axis);

            if (delta != null)
            {
                ApplyDelta(delta.Value);
            }
        }

        public virtual void OnDespawned()
        {
            SetDefaults();
        }

        public virtual void OnSpawned(Camera camera, Vector3 startPos, Vector3 axis)
        {
            _camera = camera;
            _axis = axis;
            _startPointOnAxis = GizmoHandlerUtil.TryFindMousePointOnRay(_inputManager, _camera, startPos, _axis);
        }

        public abstract void Despawn();

        protected abstract void ApplyDelta(float value);
    }
}
