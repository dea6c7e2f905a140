namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A key went down while the control had focus.
    /// </summary>
    public interface IMgKeyDownArgs : IMgKeyEventArgs, IMgEventUsage
    {
    }
}
