namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Sent each frame while the control has the focus.
    /// </summary>
    public interface IMgFocusUpdateArgs : IMgFocusEventArgs
    {
    }
}
