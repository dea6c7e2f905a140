using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgEventArgs
    {
        // It's probably not necessary to needed to expose this
        // But good to keep it around just in case
        // Use the helper methods below instead
        UnityEngine.EventSystems.BaseEventData RawEventData
        {
            get;
        }

        // The game object that this event was triggered on
        // Below are helpers to avoid the need for this
        GameObject EventTarget
        {
            get;
        }

        /// <summary>
        /// TargetControl gives the Mg control directly, so the raw GameObject rarely needs
        /// inspecting.
        /// </summary>
        IMgControlBase TargetControl
        {
            get;
        }

        /// <summary>
        /// Modifier key state at the time of the event.
        /// </summary>
        bool IsAltDown { get; }

        bool IsControlDown { get; }

        bool IsShiftDown { get; }

        bool IsInteractable();
    }
}
