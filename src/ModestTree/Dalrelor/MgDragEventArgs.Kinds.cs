using UnityEngine;

namespace ModestTree.Dalrelor
{
    // The drag event arguments of each kind, as the control event sets carry them.
    public class MgDragStartEventArgs : MgDragEventArgs, IMgDragStartArgs
    {
        /// <summary>
        /// Takes the start; the data goes with the rest of the drag.
        /// </summary>
        public void UseForDrag(object dragData)
        {
            Use();
            DragData = dragData;
        }
    }

    public class MgDragTickEventArgs : MgDragEventArgs, IMgDragTickArgs
    {
        public Vector2 DragDelta { get; set; }

        public void AcceptDragData(bool accepted = true)
        {
            this.SetDragDataStatus(accepted);
        }
    }

    public class MgDragEndEventArgs : MgDragEventArgs, IMgDragEndArgs
    {
    }

    public class MgDragDropEventArgs : MgDragEventArgs, IMgDragDropArgs
    {
    }

    public class MgDragEnterEventArgs : MgDragEventArgs, IMgDragEnterArgs
    {
        public void AcceptDragData(bool accepted = true)
        {
            this.SetDragDataStatus(accepted);
        }
    }

    public class MgDragExitEventArgs : MgDragEventArgs, IMgDragExitArgs
    {
    }
}
