namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A pressable control; a press comes to subscribers as Events.ControlPress.
    /// </summary>
    public interface IMgButton : IMgSelectable
    {
    }
}
