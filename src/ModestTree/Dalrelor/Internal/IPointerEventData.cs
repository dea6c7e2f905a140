/*
 * Pointer state with the same member names as Unity's PointerEventData. It adds raycast hits and
 * contexts, event bubble chains, key modifiers, drag data and drag status, and pending-drag
 * fields.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;

using ModestTree.Dalrelor.Unity;

namespace ModestTree.Dalrelor.Internal
{
    public interface IPointerEventData
    {
        GameObject pointerEnter { get; set; }
        GameObject lastPress { get; }
        GameObject rawPointerPress { get; set; }
        GameObject pointerDrag { get; set; }
        GameObject pointerClick { get; set; }
        GameObject pointerPress { get; set; }

        RaycastResult pointerCurrentRaycast { get; set; }
        RaycastResult pointerPressRaycast { get; set; }

        /// <summary>
        /// This list has only a getter, so it can't be replaced, but its contents can still be
        /// changed.
        /// </summary>
        List<GameObject> hovered { get; }

        bool eligibleForClick { get; set; }

        Vector2 position { get; set; }
        Vector2 delta { get; set; }
        Vector2 pressPosition { get; set; }

        float clickTime { get; set; }
        int clickCount { get; set; }

        Vector2 scrollDelta { get; set; }

        bool useDragThreshold { get; set; }
        bool dragging { get; set; }

        /// <summary>
        /// The button uses Unity's InputButton enum, not MgMouseButton.
        /// </summary>
        PointerEventData.InputButton button { get; set; }

        UIPointerType pointerType { get; }

        /// <summary>
        /// The current hit in MgRaycastHit form, kept beside the Unity RaycastResult properties
        /// above.
        /// </summary>
        MgRaycastHit pointerCurrentRaycastHit { get; set; }
        List<MgRaycastHit> allRaycastHits { get; }
        List<MgRaycastContext> raycastContexts { get; }

        EventBubbleChain eventBubbleChain { get; }

        MgKeyModifiers keyMods { get; set; }

        /// <summary>
        /// Nullable, so null can stand for no button, which no InputButton value can express.
        /// </summary>
        PointerEventData.InputButton? dragButton { get; set; }
        object dragData { get; set; }
        GameObject dragEnter { get; set; }
        MgDragDataStatus dragEnterDataStatus { get; set; }
        bool dragImmediately { get; set; }

        bool pendingDrag { get; set; }
        object pendingDragData { get; set; }

        /// <summary>
        /// This chain is separate from eventBubbleChain, so the chain recorded at press time can
        /// differ from the current one.
        /// </summary>
        EventBubbleChain pointerPressEventBubbleChain { get; }
    }
}
