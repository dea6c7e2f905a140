/*
 * Drag-enter arguments that can be marked used; calling AcceptDragData with no argument accepts.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgDragEnterArgs : IMgDragEventArgs, IMgEventUsage
    {
        void AcceptDragData(bool accepted = true);
    }
}
