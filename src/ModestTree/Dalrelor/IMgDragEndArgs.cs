namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A drag from this control ended.
    /// </summary>
    public interface IMgDragEndArgs : IMgDragEventArgs, IMgEventUsage
    {
    }
}
