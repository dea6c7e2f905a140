namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Also IMgEventUsage, so IsUsed shows whether a handler took the start.
    /// </summary>
    public interface IMgDragStartArgs : IMgDragEventArgs, IMgEventUsage
    {
        // Call any time - start a drag and generate a ghost.
        void UseForDrag(object dragData);
    }
}
