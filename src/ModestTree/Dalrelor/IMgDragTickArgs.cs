/*
 * Per-tick drag arguments that carry the drag delta and can accept the drag data.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgDragTickArgs : IMgDragEventArgs
    {
        Vector2 DragDelta
        {
            get;
        }

        void AcceptDragData(bool accepted = true);
    }
}
