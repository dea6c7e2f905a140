namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control was pressed (clicked or submitted).
    /// </summary>
    public interface IMgControlPressArgs : IMgEventArgs, IMgEventUsage
    {
    }
}
