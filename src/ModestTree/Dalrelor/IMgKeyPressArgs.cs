namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A key press (repeats while held) while the control had focus.
    /// </summary>
    public interface IMgKeyPressArgs : IMgKeyEventArgs, IMgEventUsage
    {
    }
}
