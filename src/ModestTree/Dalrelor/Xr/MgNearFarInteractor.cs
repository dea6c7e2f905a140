using UnityEngine;

namespace ModestTree.Dalrelor.Xr
{
    /// <summary>
    /// A controller's interactor that reaches near objects at its attach point and far ones along
    /// its ray; the Mgui input manager knows its ray as a pointer of its own.
    /// </summary>
    public class MgNearFarInteractor : MonoBehaviour
    {
        static int _nextPointerId = 1000;

        [SerializeField]
        Transform _attachTransform;

        [SerializeField]
        float _maxRaycastDistance = 30f;

        int _pointerId = -1;

        /// <summary>
        /// Where held objects sit and the ray starts; the interactor's own transform when none is
        /// set.
        /// </summary>
        public Transform attachTransform
        {
            get => _attachTransform != null ? _attachTransform : transform;
            set => _attachTransform = value;
        }

        /// <summary>
        /// The id of this interactor's ray as a pointer, asked of the input manager for its hits;
        /// the same for the interactor's lifetime, and unlike the mouse's (-1).
        /// </summary>
        public int GetPointerId()
        {
            if (_pointerId < 0)
            {
                _pointerId = _nextPointerId++;
            }
            return _pointerId;
        }

        /// <summary>
        /// The point where the ray from the attach point ends on a collider, within the far reach.
        /// </summary>
        public bool TryGetCurveEndPoint(out Vector3 endPoint)
        {
            var origin = attachTransform;
            if (Physics.Raycast(origin.position, origin.forward, out var hit, _maxRaycastDistance, Physics.DefaultRaycastLayers))
            {
                endPoint = hit.point;
                return true;
            }

            endPoint = default;
            return false;
        }
    }
}
