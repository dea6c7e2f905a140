using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Selectable: it keeps the engine's state and tells
    /// derived controls when the selection state changes, so they can tint their graphics.
    /// </summary>
    public class Selectable : UnityEngine.UI.Selectable
    {
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
        }

        void UpdateState()
        {
            DoStateTransition(currentSelectionState, false);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            UpdateState();
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            UpdateState();
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            UpdateState();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            UpdateState();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            UpdateState();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            UpdateState();
        }
    }
}
