namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control's press ended.
    /// </summary>
    public interface IMgControlUpArgs : IMgEventArgs, IMgEventUsage
    {
    }
}
