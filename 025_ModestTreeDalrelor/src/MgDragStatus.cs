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
    }
}
