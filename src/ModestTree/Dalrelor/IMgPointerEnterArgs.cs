namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The pointer moved onto a control.
    /// </summary>
    public interface IMgPointerEnterArgs : IMgPointerEventArgs, IMgEventUsage
    {
    }
}
