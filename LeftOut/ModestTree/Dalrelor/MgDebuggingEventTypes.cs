/*
 * Kinds of input occurrence passed to IMgDebuggingHandler.SetControl together with the control
 * involved.
 */
namespace ModestTree.Dalrelor
{
    public enum MgDebuggingEventTypes
    {
        // NOTE: This must match MgRaycaster.RaycastEventType
        Raycast,
        DragOver,
        DragStart,
        MouseOver,
        Focus,
        MouseDown,
        MouseClick,
        MouseDoubleClick,
        DragDrop,
    }
}
