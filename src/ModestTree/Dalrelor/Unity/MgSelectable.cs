namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The engine fork's name for the Mgui selectable; the fork's controls derive from it.
    /// </summary>
    public class MgSelectable : ModestTree.Dalrelor.MgSelectable
    {
    }
}
