namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A pointer button released over a control.
    /// </summary>
    public interface IMgPointerUpArgs : IMgPointerEventArgs, IMgEventUsage
    {
    }
}
