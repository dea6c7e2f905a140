namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control's press began.
    /// </summary>
    public interface IMgControlDownArgs : IMgEventArgs, IMgEventUsage
    {
    }
}
