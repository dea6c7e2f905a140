/*
 * Base for input event arguments: stores the target component, the raw EventSystem data, key
 * modifiers and a one-shot "used" mark. Reset returns all of these to defaults so an instance can
 * be reused.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public abstract class MgEventArgs : IMgEventArgs
    {
        Component _eventTargetComponent;


        public GameObject EventTarget       => _eventTargetComponent?.gameObject;
        public Component TargetComponent    => _eventTargetComponent;
        public IMgControlBase TargetControl => _eventTargetComponent as IMgControlBase;
        public BaseEventData RawEventData   { get; set; }

        public MgKeyModifiers KeyMods { get; set; }
        public bool IsAltDown => KeyMods.IsAltDown;
        public bool IsControlDown => KeyMods.IsControlDown;
        public bool IsShiftDown => KeyMods.IsShiftDown;

        public bool IsUsed { get; private set; }
        public GameObject UsedBy { get; private set; }

        /// <summary>
        /// Idempotent: only the first call records UsedBy as the target at that moment and marks
        /// RawEventData used, so RawEventData must be set before.
        /// </summary>
        public virtual void Use()
        {
            if (IsUsed)
                return;
            IsUsed = true;
            UsedBy = EventTarget;
            RawEventData.Use();
        }

        public virtual void Reset()
        {
            IsUsed = false;
            UsedBy = null;
            _eventTargetComponent = null;
            RawEventData = null;
            KeyMods = default;
        }

        public bool IsInteractable()
        {
            // Args without a control target count as interactable.
            if (TargetControl == null)
                return true;

            return TargetControl.IsInteractable();
        }

        public virtual void SetEventTarget(Component eventTarget)
        {
            // Stores the TryGetEventTarget result, which may not be the component passed in.
            _eventTargetComponent = eventTarget.TryGetEventTarget();
        }
    }
}
