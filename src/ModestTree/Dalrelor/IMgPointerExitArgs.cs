namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The pointer left a control.
    /// </summary>
    public interface IMgPointerExitArgs : IMgPointerEventArgs, IMgEventUsage
    {
    }
}
