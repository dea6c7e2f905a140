namespace ModestTree.Dalrelor
{
    // Designates common methods that can be used when handling drag drops.
    public enum MgDragAcceptMethods
    {
        // The default. This leaves the accept state unchanged, rejecting by default.
        Silent,
        // Event accepted
        AlwaysAccept,
        // Event rejected
        AlwaysReject,

        // Sets the origin state.
        DragEnterAccept,
        // Leaves the accept state to the drag's later handlers.
        None,

        // The names the docking code gives its drags (a tab to a drop destination, a splitter).
        // Its drag cursor knows no accept or reject state, so they show as plain dragging.
        DragDest = Silent,
        DragDestDrop = Silent,
        Automatic = Silent,
        // A list row's drag, accepted over every destination.
        All = AlwaysAccept,
    }
}
