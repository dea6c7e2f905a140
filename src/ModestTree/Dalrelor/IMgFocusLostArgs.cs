namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control lost the focus.
    /// </summary>
    public interface IMgFocusLostArgs : IMgFocusEventArgs
    {
    }
}
