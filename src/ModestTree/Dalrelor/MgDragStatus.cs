namespace ModestTree.Dalrelor
{
    public enum MgDragStatus
    {
        NotDragging = 0,
        Dragging,

        /// <summary>
        /// DraggingAccept and DraggingReject record the drop target's verdict while a drag is in
        /// progress.
        /// </summary>
        DraggingAccept,
        DraggingReject,

        // A button is down and the pointer has not yet moved far enough to start a drag.
        AboutToDrag,
        // The drag was called off before a drop.
        CancelDrag,
    }
}
