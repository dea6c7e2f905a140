/*
 * Pointer event arguments that add the drag source control, the current drag target element and
 * the dragged data.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgDragEventArgs : IMgPointerEventArgs
    {
        IMgControlBase DragSource
        {
            get;
        }

        IMgElementBase DragTarget
        {
            get;
        }

        object DragData
        {
            get;
        }
    }
}
