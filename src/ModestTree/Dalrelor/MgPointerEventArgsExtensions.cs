/*
 * Helpers on pointer event args for drag-and-drop status and for converting a pointer position
 * into canvas units. A position comes from a valid raycast hit, taken either as the first hit
 * overall or as the first hit under a given canvas. Its screen position is then divided by that
 * canvas's scale factor.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;
using Zenject;
using ModestTree;
using UnityEngine.UI;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    public static class MgPointerEventArgsExtensions
    {
        public static void SetDragDataStatus(
            this IMgPointerEventArgs args, bool accepted)
        {
            var status = accepted
                ? MgDragDataStatus.Accepted : MgDragDataStatus.Rejected;

            var eventData = (IPointerEventData)args.RawEventData;
            // Only valid while a drag is in progress. Records this target as the one entered and
            // whether it accepts the drag data.
            Assert.That(eventData.dragging);
            eventData.dragEnter = args.EventTarget;
            eventData.dragEnterDataStatus = status;
        }

        public static object GetDragData(this IMgPointerEventArgs args)
        {
            return ((IPointerEventData)args.RawEventData).dragData;
        }

        #region Pointer position

        public static Vector2 GetCanvasPosition(
            this IMgPointerEventArgs args, IMgControl control)
        {
            // Reading Value throws InvalidOperationException when no valid hit lies on the
            // control's canvas.
            return args.TryGetCanvasPosition(control.gameObject).Value;
        }

        public static Vector2 GetCanvasPosition(
            this IMgPointerEventArgs args, MgCanvas control)
        {
            return args.TryGetCanvasPosition(control.gameObject).Value;
        }

        public static Vector2? TryGetCanvasPosition(
            this IMgPointerEventArgs args, IMgControl control)
        {
            return args.TryGetCanvasPosition(control.gameObject);
        }

        public static Vector2? TryGetCanvasPosition(
            this IMgPointerEventArgs args, MgCanvas control)
        {
            return args.TryGetCanvasPosition(control?.Canvas);
        }

        private static Vector2? TryGetCanvasPosition(
            this IMgPointerEventArgs args, GameObject controlGo)
        {
            // The canvas is taken from a Graphic on the object. Without one it is null, so no hit
            // matches and the result is null.
            var goGraphic = controlGo.GetComponent<Graphic>();
            var topCanvas = goGraphic != null ? goGraphic.canvas : null;
            return args.TryGetCanvasPosition(topCanvas);
        }

        public static Vector2? TryGetCanvasPosition(
            this IMgPointerEventArgs args, Canvas whichCanvas)
        {
            var hit = GetRaycastResult(args, whichCanvas);
            return args.TryGetCanvasPosition(hit, out var unused);
        }

        public static Vector2? TryGetCanvasPosition_TopRaycastHit(
            this IMgPointerEventArgs args)
        {
            var hit = GetTopRaycastResult(args);
            if (!hit.HasValue)
            {
                return null;
            }

            return args.TryGetCanvasPosition(hit.Value, out var unused);
        }

        public static Vector2? TryGetCanvasPosition_TopRaycastHit(
            this IMgPointerEventArgs args, out Canvas whichCanvas)
        {
            var hit = GetTopRaycastResult(args);
            if (!hit.HasValue)
            {
                whichCanvas = null;
                return null;
            }

            return args.TryGetCanvasPosition(hit.Value, out whichCanvas);
        }

        private static Vector2? TryGetCanvasPosition(
            this IMgPointerEventArgs args, RaycastResult hit, out Canvas whichCanvas)
        {
            if (hit.isValid)
            {
                whichCanvas = GetCanvas(hit);
                if (whichCanvas == null)
                {
                    // Without a Canvas above the hit object, the raw screen position is returned.
                    // Otherwise, screen (800, 600) with scaleFactor 2 gives (400, 300).
                    return hit.screenPosition;
                }

                return hit.screenPosition / whichCanvas.scaleFactor;
            }

            whichCanvas = null;
            return null;
        }

        private static RaycastResult GetRaycastResult(
            IMgPointerEventArgs args, Canvas whichCanvas)
        {
            if (whichCanvas != null)
            {
                // Picks the first valid hit whose nearest Canvas, searching the hit object and its
                // parents, is whichCanvas. A null canvas or no match yields
                // default(RaycastResult), whose isValid is false.
                foreach (var hit in args.AllRaycastHits.Where(x => x.IsValid()))
                {
                    if (GetCanvas(hit.RaycastResult) == whichCanvas)
                    {
                        return hit.RaycastResult;
                    }
                }
            }

            return default(RaycastResult);
        }

        private static RaycastResult? GetTopRaycastResult(IMgPointerEventArgs args)
        {
            // Yields null when no hit is valid, which the callers turn into a null position.
            return args.AllRaycastHits
                .Where(x => x.IsValid())
                .FirstOrDefault()
                ?.RaycastResult;
        }

        private static Canvas GetCanvas(RaycastResult hit)
        {
            return hit.gameObject.GetComponentInParent<Canvas>();
        }

        #endregion
    }
}
