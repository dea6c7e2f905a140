using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// The system clipboard's text, through the engine's copy buffer.
    /// </summary>
    public static class Clipboard
    {
        public static string Text
        {
            get { return GUIUtility.systemCopyBuffer; }
            set { GUIUtility.systemCopyBuffer = value; }
        }
    }
}
