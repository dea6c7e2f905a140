using System.Collections.Generic;
using ModestTree.Dalrelor.Internal;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the input system's pointer event data: the engine's pointer data plus
    /// what the Mgui input keeps per pointer (the raycast hits and the event bubble chain, the key
    /// modifiers held and the drag in progress).
    /// </summary>
    public class ExtendedPointerEventData : PointerEventData, IPointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        List<GameObject> IPointerEventData.hovered => hovered;

        public UIPointerType pointerType { get; set; }
        public MgRaycastHit pointerCurrentRaycastHit { get; set; }
        public List<MgRaycastHit> allRaycastHits { get; } = new List<MgRaycastHit>();
        public List<MgRaycastContext> raycastContexts { get; } = new List<MgRaycastContext>();
        public EventBubbleChain eventBubbleChain { get; } = new EventBubbleChain();
        public MgKeyModifiers keyMods { get; set; }
        public PointerEventData.InputButton? dragButton { get; set; }
        public object dragData { get; set; }
        public GameObject dragEnter { get; set; }
        public MgDragDataStatus dragEnterDataStatus { get; set; }
        public bool dragImmediately { get; set; }
        public bool pendingDrag { get; set; }
        public object pendingDragData { get; set; }
        public EventBubbleChain pointerPressEventBubbleChain { get; } = new EventBubbleChain();
    }
}
