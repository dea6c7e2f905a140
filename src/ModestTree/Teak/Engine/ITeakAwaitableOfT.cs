namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// An awaitable whose Result, when it completes, is a T (a handler's script-facing result
    /// type, e.g. the key that was pressed).
    /// </summary>
    public interface ITeakAwaitable<T> : ITeakAwaitable
    {
    }
}
