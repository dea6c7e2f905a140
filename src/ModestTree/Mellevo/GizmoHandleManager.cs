/*
 * Pools GizmoHandle objects by GizmoStyle, with one queue and one injected prefab for each of the
 * five styles. CreateGizmoHandle takes a handle from the matching queue, or instantiates the
 * prefab through the DiContainer under the gizmo root. It then renames the handle and returns it
 * inactive, and the caller activates it. ReleaseGizmoHandle deactivates the handle and queues it
 * by its GizmoStyle, which is set once at instantiation. A handle therefore goes back to the queue
 * of the style it was created for. A handle whose style matches none of the five is destroyed
 * instead.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoHandleManager : DisposableCollectorBase
    {
        /// <summary>
        /// Instantiating through the container lets the prefab's components receive injection.
        /// </summary>
        private readonly DiContainer _instantiator;

        private GameObject _gizmoRoot;
        private GameObject _gizmoPositionArrow;
        private GameObject _gizmoRotationArrow;
        private GameObject _gizmoScaleArrow;
        private GameObject _gizmoSunArrow;
        private GameObject _gizmoPanArrow;

        private Queue<GizmoHandle> _positionHandlesPool =
            new Queue<GizmoHandle>();

        private Queue<GizmoHandle> _rotationHandlesPool =
            new Queue<GizmoHandle>();

        private Queue<GizmoHandle> _scaleHandlesPool =
            new Queue<GizmoHandle>();

        private Queue<GizmoHandle> _sunHandlesPool =
            new Queue<GizmoHandle>();

        private Queue<GizmoHandle> _panHandlesPool =
            new Queue<GizmoHandle>();

        /// <summary>
        /// Each prefab and the root come from Zenject bindings distinguished by Id.
        /// </summary>
        public GizmoHandleManager(
            [Inject(Id = "PositionArrow")] GameObject gizmoPositionArrow,
            [Inject(Id = "RotationArrow")] GameObject gizmoRotationArrow,
            [Inject(Id = "ScaleArrow")] GameObject gizmoScaleArrow,
            [Inject(Id = "SunArrow")] GameObject gizmoSunArrow,
            [Inject(Id = "PanArrow")] GameObject gizmoPanArrow,
            [Inject(Id = "GizmoRoot")] GameObject gizmoRoot,
            DiContainer instantiator)
        {
            _gizmoPositionArrow = gizmoPositionArrow;
            _gizmoRotationArrow = gizmoRotationArrow;
            _gizmoScaleArrow = gizmoScaleArrow;
            _gizmoSunArrow = gizmoSunArrow;
            _gizmoPanArrow = gizmoPanArrow;
            _gizmoRoot = gizmoRoot;
            _instantiator = instantiator;
        }

        /// <summary>
        /// A style without a case returns null instead of a handle.
        /// </summary>
        public GizmoHandle CreateGizmoHandle(string name, GizmoStyle gizmoStyle)
        {
            switch (gizmoStyle)
            {
                case GizmoStyle.PositionStyle:
                    return GreateGizmoHandleInternal(_positionHandlesPool, name, _gizmoPositionArrow, gizmoStyle);

                case GizmoStyle.RotationStyle:
                    return GreateGizmoHandleInternal(_rotationHandlesPool, name, _gizmoRotationArrow, gizmoStyle);

                case GizmoStyle.ScaleStyle:
                    return GreateGizmoHandleInternal(_scaleHandlesPool, name, _gizmoScaleArrow, gizmoStyle);

                case GizmoStyle.SunStyle:
                    return GreateGizmoHandleInternal(_sunHandlesPool, name, _gizmoSunArrow, gizmoStyle);

                case GizmoStyle.PanStyle:
                    return GreateGizmoHandleInternal(_panHandlesPool, name, _gizmoPanArrow, gizmoStyle);

                default:
                    return null;
            }
        }

        private GizmoHandle GreateGizmoHandleInternal(Queue<GizmoHandle> queue, string name, GameObject prefab, GizmoStyle style)
        {
            GizmoHandle gizmoHandle;
            if (queue.Count == 0)
            {
                // New instances are made only when the matching queue is empty.
                gizmoHandle = _instantiator.InstantiatePrefabForComponent<GizmoHandle>(prefab);
                // The second argument true keeps the handle's world position while it is parented
                // under the gizmo root.
                gizmoHandle.transform.SetParent(_gizmoRoot.transform, true);
                // The style is set only here; a pooled handle keeps it, because it came from the
                // queue for that same style.
                gizmoHandle.GizmoStyle = style;
            }
            else
            {
                gizmoHandle = queue.Dequeue();
            }
            gizmoHandle.gameObject.name = name;
            // Returned inactive, so the caller's SetActive(true) fires OnEnable after the colours
            // have been set.
            gizmoHandle.gameObject.SetActive(false);
            return gizmoHandle;
        }

        public void ReleaseGizmoHandle(GizmoHandle gizmoHandle)
        {
            // Deactivated before it is queued, so pooled handles are neither drawn nor receive
            // pointer events.
            gizmoHandle.gameObject.SetActive(false);

            switch (gizmoHandle.GizmoStyle)
            {
                case GizmoStyle.PositionStyle:
                    _positionHandlesPool.Enqueue(gizmoHandle);
                    break;
                case GizmoStyle.RotationStyle:
                    _rotationHandlesPool.Enqueue(gizmoHandle);
                    break;
                case GizmoStyle.ScaleStyle:
                    _scaleHandlesPool.Enqueue(gizmoHandle);
                    break;
                case GizmoStyle.SunStyle:
                    _sunHandlesPool.Enqueue(gizmoHandle);
                    break;
                case GizmoStyle.PanStyle:
                    _panHandlesPool.Enqueue(gizmoHandle);
                    break;
                default:
                    // Handles whose style has no pool are destroyed instead of kept.
                    GameObject.Destroy(gizmoHandle.gameObject);
                    break;
            }
        }
    }
}
