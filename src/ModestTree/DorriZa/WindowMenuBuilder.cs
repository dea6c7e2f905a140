namespace ModestTree.DorriZa
{
    /// <summary>
    /// Bound by DockRootInstaller beside WindowMenuBuilderFromPath; nothing in the program asks
    /// anything of it, so it holds nothing.
    /// </summary>
    public class WindowMenuBuilder
    {
    }
}
