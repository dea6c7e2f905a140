namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// Where a piece of compiled script came from (a file range, a graph node, a system file line).
    /// The bytecode keeps one per address, so stack traces, breakpoints and messages can name it.
    /// </summary>
    public interface ISource
    {
    }
}
