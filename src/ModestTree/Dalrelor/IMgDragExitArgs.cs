namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A drag left this control.
    /// </summary>
    public interface IMgDragExitArgs : IMgDragEventArgs, IMgEventUsage
    {
    }
}
