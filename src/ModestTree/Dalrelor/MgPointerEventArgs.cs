/*
 * Pointer event argument types that read raycast hits and the bubble chain from the wrapped raw
 * event data, and that can mark a pointer down as the start of a drag. Most subclasses only give
 * each pointer event its own type; pointer down and scroll add members.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    public class MgPointerEventArgs : MgEventArgs, IMgPointerEventArgs
    {
        public Vector2 PointerScreenPosition { get; set; }
        public MouseButtons Button { get; set; }
        public bool IsDoubleClick { get; set; }

        // Note that this isn't the top raycast hit according to unity
        // (eg. RaycastAll(eventData.RaycastAll))
        // Instead it is the topmost raycast hit according to z (due to
        // MosaikGui doing its own raycast resorting)
        public MgRaycastHit TopRaycastHit
        {
            // Invalid hits are skipped, and the first remaining one is returned in AllRaycastHits
            // order, or the default when no hit is valid.
            get { return AllRaycastHits.Where(x => x.IsValid()).FirstOrDefault(); }
        }

        public IEnumerable<MgRaycastHit> AllRaycastHits
        {
            get { return ((IPointerEventData)RawEventData).allRaycastHits; }
        }

        public override void Reset()
        {
            // The pointer fields are cleared after the base reset, so a reset instance keeps
            // nothing from the previous event.
            base.Reset();
            PointerScreenPosition = default(Vector2);
            Button = default(MouseButtons);
            IsDoubleClick = default(bool);
        }

        public virtual EventBubbleChain EventBubbleChain
        {
            get { return ((IPointerEventData)RawEventData).eventBubbleChain; }
        }

        protected void SetDragImmediately(bool value)
        {
            ((IPointerEventData)RawEventData).dragImmediately = value;
        }

        protected void SetPendingDrag(GameObject dragSource, object dragData)
        {
            // The drag source must be this event's target, no other object may already be the drag
            // object, and no drag data may be pending. The current button is recorded as the drag
            // button.
            Assert.That(dragSource != null);
            Assert.That(dragSource == EventTarget);
            var eventData = (IPointerEventData)RawEventData;
            Assert.That(eventData.pointerDrag == null
                || eventData.pointerDrag == dragSource);

            Assert.That(eventData.pendingDragData == null);
            eventData.pendingDrag = true;
            eventData.pointerDrag = EventTarget;
            eventData.pendingDragData = dragData;
            eventData.dragButton = eventData.button;
        }
    }

    public class MgPointerEnterArgs : MgPointerEventArgs, IMgPointerEnterArgs
    {
    }

    public class MgPointerExitArgs : MgPointerEventArgs, IMgPointerExitArgs
    {
    }

    public class MgPointerDownArgs : MgPointerEventArgs, IMgPointerDownArgs
    {
        public void UseForDrag(object dragData)
        {
            // Marks the event used, sets dragImmediately, and queues the target with the given
            // data as the pending drag.
            Use();
            SetDragImmediately(true);
            SetPendingDrag(EventTarget, dragData);
        }
    }

    public class MgPointerUpArgs : MgPointerEventArgs, IMgPointerUpArgs
    {
    }

    public class MgPointerClickArgs : MgPointerEventArgs, IMgPointerClickArgs
    {
    }

    public class MgScrollEventArgs : MgPointerEventArgs, IMgScrollArgs
    {
        public Vector2 ScrollDelta { get; set; }
    }
}
