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

        // The names the docking code gives: a drag that a destination accepts on enter (and
        // drop), and a drag that shows no accept state.
        DragDest = DragEnterAccept,
        DragDestDrop = DragEnterAccept,
        Automatic = Silent,
    }
}
