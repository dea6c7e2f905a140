/*
 * Pointer behavior modes and pointer kinds; IPointerEventData.pointerType reports a UIPointerType,
 * whose None is zero.
 */
namespace ModestTree.Dalrelor.Unity
{
    public enum UIPointerBehavior
    {
        SingleMouseOrPenButMultiTouchAndTrack = 0,
        SingleUnifiedPointer = 1,
        AllPointersAsIs = 2,
    }

    public enum UIPointerType
    {
        None = 0,
        MouseOrPen = 1,
        Touch = 2,
        Tracked = 3,
    }
}
