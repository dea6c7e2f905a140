namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Marks a component that lays out its children: a child's layout change queues the
    /// parent that carries it for a rebuild (see MgCanvasUpdateRegistry).
    /// </summary>
    public interface IMgChildLayoutWatcher
    {
    }
}
