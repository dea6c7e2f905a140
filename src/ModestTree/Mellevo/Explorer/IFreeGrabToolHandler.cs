namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The free grab tool of the tool list: the mouse version on a screen, or the controller
    /// version in XR, whichever the player's installer binds.
    /// </summary>
    public interface IFreeGrabToolHandler : ITool
    {
    }
}
