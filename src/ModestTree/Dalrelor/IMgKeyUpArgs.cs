namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A key went up while the control had focus.
    /// </summary>
    public interface IMgKeyUpArgs : IMgKeyEventArgs, IMgEventUsage
    {
    }
}
