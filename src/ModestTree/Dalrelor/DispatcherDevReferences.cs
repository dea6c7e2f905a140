/*
 * Each method in this class calls the Unity handler interface method that
 * matches one of our events. This gives the IDE a reference between the
 * event and the handler it stands in for, so find-references and
 * intellisense lead from one to the other.
 */
using ModestTree.Dalrelor.Internal;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Extension methods that exist only so the IDE can link each event to the Unity handler it
    /// mirrors; they are not meant to be run.
    /// </summary>
    internal static class DispatcherDevReferences
    {
        /// <summary>
        /// Tells visual studio where to find references
        /// for the PointerEnter event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgPointerEnterArgs> @event, IPointerEnterHandler handler)
        {
            // Passes null because the call only makes a reference; running it would hand the
            // handler no event data.
            handler.OnPointerEnter(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the PointerExit event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgPointerExitArgs> @event, IPointerExitHandler handler)
        {
            handler.OnPointerExit(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the PointerDown event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgPointerDownArgs> @event, IPointerDownHandler handler)
        {
            handler.OnPointerDown(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the PointerUp event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgPointerUpArgs> @event, IPointerUpHandler handler)
        {
            handler.OnPointerUp(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the PointerClick event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgPointerClickArgs> @event, IPointerClickHandler handler)
        {
            handler.OnPointerClick(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the DragSourceSetup event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgDragSetupArgs> @event, IInitializePotentialDragHandler handler)
        {
            handler.OnInitializePotentialDrag(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the DragSourceStart event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgDragStartArgs> @event, IBeginDragHandler handler)
        {
            handler.OnBeginDrag(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the DragSourceEnd event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgDragEndArgs> @event, IEndDragHandler handler)
        {
            handler.OnEndDrag(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the DragSourceTick event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgDragTickArgs> @event, IDragHandler handler)
        {
            handler.OnDrag(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the drag drop events.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgDragDropArgs> @event, IDropHandler handler)
        {
            handler.OnDrop(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the ScrollEvent event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgScrollArgs> @event, IScrollHandler handler)
        {
            handler.OnScroll(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the FocusGained event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgFocusGainedArgs> @event, ISelectHandler handler)
        {
            handler.OnSelect(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the FocusLost event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgFocusLostArgs> @event, IDeselectHandler handler)
        {
            handler.OnDeselect(null);
        }

        /// <summary>
        /// Tells visual studio where to find references
        /// for the FocusTick event.
        /// </summary>
        public static void VsDevReference(this MgEvent<IMgFocusUpdateArgs> @event, IUpdateSelectedHandler handler)
        {
            handler.OnUpdateSelected(null);
        }
    }
}
