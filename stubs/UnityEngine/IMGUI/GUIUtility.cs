// Stand-in of the game engine's GUIUtility: the copy buffer keeps the text set on it; no system clipboard is touched.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
