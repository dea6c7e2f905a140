namespace ModestTree.Dalrelor
{
    /// <summary>
    /// IMgInputManager.OverrideDragProvider swaps in the provider that answers this.
    /// </summary>
    public interface IMgDragProvider
    {
        // Start Drag after user pressed mouse down and moved it some minimum amount
        // This method is used to check for that state (sometimes you don't want to start dragging
        // immediately on mouse down)
        bool GetDragShouldStart();
    }
}
