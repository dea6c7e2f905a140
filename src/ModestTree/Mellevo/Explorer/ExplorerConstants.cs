/*
 * String names for the lesson file extension, layers and tags, plus layer indices and bitmasks
 * that LayerMask.NameToLayer resolves from those names when the nested layer class is first used.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public static class ExplorerConstants
    {
        public const string LessonExtension = "exl";

        public static class LayerConstants
        {
            public const string HighlighterLayerName = "Highlighter";

            public const string VisibleUnlitLayerName = "VisibleUnlit";

            public const string VisibleLitLayerName = "VisibleLit";

            public const string HitPointLayerName = "UI";

            public const string HiddenLayerName = "Hidden";

            /// <summary>
            /// NameToLayer returns -1 for a name missing from the project's layer settings, so each
            /// index depends on those settings.
            /// </summary>
            public static int HighlighterLayer = LayerMask.NameToLayer(HighlighterLayerName);
            public static int VisibleUnlitLayer = LayerMask.NameToLayer(VisibleUnlitLayerName);
            public static int VisibleLitLayer = LayerMask.NameToLayer(VisibleLitLayerName);
            public static int HitPointLayer = LayerMask.NameToLayer(HitPointLayerName);
            public static int HiddenLayer = LayerMask.NameToLayer(HiddenLayerName);

            /// <summary>
            /// Each layer index becomes one bit: with lit layer 9 and unlit layer 8, the mask is
            /// 512 | 256 = 768.
            /// </summary>
            public static int VisibleLayerMask = (1 << VisibleLitLayer) | (1 << VisibleUnlitLayer);
            public static int VisibleOrHiddenLayerMask = (1 << VisibleLitLayer) | (1 << VisibleUnlitLayer) | (1 << HiddenLayer);
        }

        public static class TagConstants
        {
            public const string TeleportTag = "VrTeleport";
            public const string Untagged = "Untagged";
        }
    }
}
