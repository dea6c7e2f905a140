using JetBrains.Annotations;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Arguments for the event raised before a drag begins.
    /// </summary>
    public class MgDragSetupArgs : MgDragEventArgs, IMgDragSetupArgs
    {
        /// <summary>
        /// Setting this to true during DragSetup will result in the drag actually
        /// starting immediately, activating the DragStart event. Otherwise,
        /// need to mouse down, then drag long enough AND far enough.
        /// </summary>
        public bool DragImmediately
        {
            // Reads and writes the flag on the raw pointer data, not on this object.
            get => ((IPointerEventData)RawEventData).dragImmediately;
            set => ((IPointerEventData)RawEventData).dragImmediately = value;
        }

        /// <summary>
        /// Using the setup event cancels the pending drag as well as marking the event used.
        /// </summary>
        public override void Use()
        {
            base.Use();
            
            // Make sure the drag isn't initiated if we are using this event!
            SetPendingDrag(EventTarget, null);
        }
    }
}
