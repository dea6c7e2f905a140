/*
 * Keeps four flags: interactable, pointer inside, pointer down and selected. The pointer and
 * selection handlers set them, and after each change the resulting state goes to
 * DoStateTransition. The state is the first of disabled, pressed, selected, highlighted and normal
 * that holds. The transition, colors, sprite state and target graphic are only stored here;
 * applying them is up to a derived control's DoStateTransition.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Selectable: it keeps the interactable flag, the
    /// transition settings and the pointer and selection state, and tells derived controls when
    /// the selection state changes, so they can tint their graphics. It is no engine Selectable,
    /// so the engine's own selection handling never sees these controls; it is an Mgui control
    /// (MgMonoControl), as every selectable is (IMgSelectable : IMgControl).
    /// </summary>
    public class Selectable : MgMonoControl, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] bool m_Interactable = true;

        bool m_IsPointerInside;
        bool m_IsPointerDown;
        bool m_HasSelection;

        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// The target graphic when it is an image.
        /// </summary>
        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }
        public SpriteState spriteState { get; set; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                // Setting the same value does nothing, so no state transition is sent again.
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                // Becoming non-interactable clears the event system's selection when this object
                // holds it, which in turn delivers OnDeselect.
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                UpdateState();
            }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                // The order sets the priority: a disabled control shows Disabled even while
                // pressed, and a pressed one shows Pressed even while selected or hovered.
                if (!IsInteractable())
                    return SelectionState.Disabled;
                if (m_IsPointerDown)
                    return SelectionState.Pressed;
                if (m_HasSelection)
                    return SelectionState.Selected;
                if (m_IsPointerInside)
                    return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        // The engine's UIBehaviour checks, which the fork's controls call.
        public new bool IsActive() => base.IsActive;

        public new bool IsDestroyed() => base.IsDestroyed;

        public virtual bool IsInteractable()
        {
            return m_Interactable;
        }

        public virtual void Select()
        {
            // Skipped while the event system is already changing the selection, because the event
            // system refuses to set it again at that point.
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
                return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
        }

        void UpdateState()
        {
            // Transitions caused by state changes are never instant.
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Right and middle presses do not change the state.
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            // Only an interactable control whose navigation is not None takes the selection on
            // press. The press flag is set either way, though a disabled control still reports
            // Disabled.
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_IsPointerDown = true;
            UpdateState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_IsPointerDown = false;
            UpdateState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            m_IsPointerInside = true;
            UpdateState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            m_IsPointerInside = false;
            UpdateState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            m_HasSelection = true;
            UpdateState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            m_HasSelection = false;
            UpdateState();
        }

        protected override void OnDisable()
        {
            // Clearing the flags means a control that is enabled again starts as Normal rather
            // than keeping a stale press or hover. No transition is sent here.
            m_IsPointerInside = m_IsPointerDown = m_HasSelection = false;
            base.OnDisable();
        }
    }
}
