namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Dragged data was dropped on this control.
    /// </summary>
    public interface IMgDragDropArgs : IMgDragEventArgs, IMgEventUsage
    {
    }
}
