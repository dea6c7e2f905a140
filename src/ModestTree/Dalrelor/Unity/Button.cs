using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Button: a left click or a submit on an active,
    /// interactable button invokes onClick.
    /// </summary>
    public class Button : MgSelectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => _onClick;
            set => _onClick = value;
        }

        void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            _onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }
}
