namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A pointer press and release on the same control.
    /// </summary>
    public interface IMgPointerClickArgs : IMgPointerEventArgs, IMgEventUsage
    {
    }
}
