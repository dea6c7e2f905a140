namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A change of or tick in the control's focus.
    /// </summary>
    public interface IMgFocusEventArgs : IMgEventArgs, IMgEventUsage
    {
    }
}
