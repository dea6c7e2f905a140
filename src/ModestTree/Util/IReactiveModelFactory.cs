namespace ModestTree.Util
{
    /// <summary>
    /// Marks the factories that make reactive models; the "Rx" sub-container is injected only
    /// into them.
    /// </summary>
    public interface IReactiveModelFactory
    {
    }
}
