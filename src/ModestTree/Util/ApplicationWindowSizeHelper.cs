namespace ModestTree.Util
{
    /// <summary>
    /// Limits how small the player's window may be made. The window is the engine host's; the
    /// limit is kept here for the host to read.
    /// </summary>
    public static class ApplicationWindowSizeHelper
    {
        public static IntVector2 MinSize { get; private set; }

        public static void SetWindowMinSize(IntVector2 minSize)
        {
            MinSize = minSize;
        }
    }
}
