/*
 * Editor-created asset, from the UI Builder/Atlas menu, holding an atlas maximum size, a scale
 * factor and UI layout objects.
 */
using UnityEngine;

namespace ModestTree.Util
{
    [CreateAssetMenu(fileName = "Atlas", menuName = "UI Builder/Atlas")]
    public class UiBuilderAtlas : ScriptableObject
    {
        public int MaxSize;

        public int ScaleFactor;
        // Tell unity to serialize this
        public UnityEngine.Object[] UiLayouts;
    }
}
