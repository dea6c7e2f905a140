namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control took the focus.
    /// </summary>
    public interface IMgFocusGainedArgs : IMgFocusEventArgs
    {
    }
}
