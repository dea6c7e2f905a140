namespace ModestTree.Util
{
    /// <summary>
    /// Marks the factories that make undoable reactive models; the undo sub-container is injected
    /// only into them.
    /// </summary>
    public interface IUndoableReactiveModelFactory
    {
    }
}
