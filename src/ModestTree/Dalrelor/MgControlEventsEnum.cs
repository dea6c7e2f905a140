/*
 * Identifies control events: the phases of drag sources and drag destinations, and pointer, key,
 * scroll and focus events, numbered 1 to 21.
 */
namespace ModestTree.Dalrelor
{
    public enum MgControlEventsEnum
    {
        /// <summary>
        /// Zero is Invalid, so an unset field, which holds the default value, never names a real
        /// event.
        /// </summary>
        Invalid = 0,
        DragSourceSetup = 1,
        DragSourceStart = 2,
        DragSourceEnd = 3,
        DragSourceTick = 4,
        DragSourceDrop = 5,
        DragDestEnter = 6,
        DragDestExit = 7,
        DragDestTick = 8,
        DragDestDrop = 9,
        PointerEnter = 10,
        PointerExit = 11,
        PointerDown = 12,
        PointerUp = 13,
        PointerClick = 14,
        KeyDown = 15,
        KeyUp = 16,
        KeyPress = 17,
        ScrollEvent = 18,
        FocusGained = 19,
        FocusLost = 20,
        FocusUpdate = 21,
    }
}
