/*
 * Supplies the pieces the input manager's own raycasting is built from. It defines a per-raycast
 * context struct and an abstract raycaster base that registers itself with MgRaycasterManager
 * while enabled. That base answers Unity's EventSystem raycast with nothing and exposes its own
 * Raycast overload instead. Extension methods decide whether a hit counts, and a comparer orders
 * physics hits by a priority tag and then by distance.
 */
using System.Collections.Generic;
using ModestTree.Util;
using System;
using ModestTree;
using UnityEngine.EventSystems;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Bundles the inputs for one custom raycast: the raycaster, the hit-number provider, the
    /// parent hit, the event data, the pointer positions and the recursion type.
    /// </summary>
    public struct MgRaycastContext
    {
        IMgRaycaster _raycaster;
        Component _raycasterComp;

        /// <summary>
        /// The setter also stores the value cast to Component, which stays null for non-Component
        /// raycasters, so the getter only checks for destruction when the raycaster is a Unity
        /// object.
        /// </summary>
        public IMgRaycaster raycaster
        {
            get
            {
                // If our raycaster is a Unity Component, the object may be destroyed
                // instead of being assigned null.
                if (!ReferenceEquals(_raycasterComp, null) && _raycasterComp == null)
                {
                    return null;
                }
                return _raycaster;
            }
            set
            {
                _raycaster = value;
                _raycasterComp = value as Component;
            }
        }
        public MgHitNumberProvider hitNumberProvider;
        public MgRaycastHit parentHit;
        public PointerEventData eventData;
        public Vector2 localPointerPosition;
        public Vector2 sourcePointerPosition;
        public Vector2? normalPointerPosition;
        public RecursiveType recursiveType;
    }

    public abstract class MgBaseRaycaster : BaseRaycaster, IMgRaycaster
    {
        /// <summary>
        /// Serialized flag; after a change while enabled, the setter below re-registers the
        /// raycaster.
        /// </summary>
        [SerializeField]
        private bool _isNeverRootRaycaster;

        public abstract void Raycast(
            MgRaycastContext raycastContext,
            List<MgRaycastHit> raycastHits);

        public bool IsNeverRootRaycaster
        {
            get { return _isNeverRootRaycaster; }
            // While enabled, removing and re-adding makes the manager's registration reflect the
            // new flag. While disabled the manager does not hold this raycaster, and OnEnable adds
            // it later.
            set
            {
                _isNeverRootRaycaster = value;
                if (enabled)
                {
                    MgRaycasterManager.Remove(this);
                    MgRaycasterManager.Add(this);
                }
            }
        }

        public override void Raycast(
            PointerEventData eventData,
            List<RaycastResult> resultAppendList)
        {
            // No-op since we're overriding our own way of raycasting.
        }

        /// <summary>
        /// Registration follows the enabled state. It adds after base.OnEnable, and OnDisable
        /// removes before base.OnDisable, in mirrored order.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            MgRaycasterManager.Add(this);
        }

        protected override void OnDisable()
        {
            MgRaycasterManager.Remove(this);
            base.OnDisable();
        }
    }

    public static class MgRaycastHitExtensions
    {
        public static bool IsValid(this MgRaycastHit hit)
        {
            // Null-safe, so callers may pass the result of a lookup that found nothing. A hit of the
            // input manager's own raycasters is valid when it found a control that takes the pointer.
            return hit != null && (hit.RaycastResult.isValid || hit.Control is Component && hit.Control.UseRaycastEvent);
        }

        /// <summary>
        /// A default RaycastHit has colliderInstanceID 0, so a struct left unfilled by a cast that
        /// found nothing reads as invalid.
        /// </summary>
        public static bool IsValid(this RaycastHit hit)
        {
            return hit.colliderInstanceID != 0;
        }
    }

    public class MgRaycastHitComparer : IComparer<RaycastHit>
    {
        public static readonly MgRaycastHitComparer Instance =
            new MgRaycastHitComparer();

        /// <summary>
        /// A hit on an object tagged "RaycastPriority" sorts before an untagged one whatever the
        /// distances, e.g. tagged at 10 against untagged at 2 gives -1. Otherwise the nearer hit
        /// comes first: distances 3 and 5 give Sign(-2) = -1.
        /// </summary>
        public int Compare(RaycastHit x, RaycastHit y)
        {
            bool xIsPriority = x.transform.gameObject.CompareTag("RaycastPriority");
            bool yIsPriority = y.transform.gameObject.CompareTag("RaycastPriority");
            if (xIsPriority && !yIsPriority)
            {
                return -1;
            }
            if (!xIsPriority && yIsPriority)
            {
                return 1;
            }
            return Math.Sign(x.distance - y.distance);
        }
    }
}
