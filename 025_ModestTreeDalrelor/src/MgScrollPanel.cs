namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A scroll rect whose content shows through a separate viewport child.
    /// </summary>
    public class MgScrollPanel : MgScrollRect
    {
    }
}
