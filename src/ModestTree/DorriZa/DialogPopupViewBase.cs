using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// The parts that every dialog prefab shares. The two button prefabs are templates: they stay
    /// hidden in the button row, and DialogPopupHandlerBase spawns a copy beside them per option.
    /// </summary>
    public abstract class DialogPopupViewBase : UiView
    {
        public MgControl Root;
        public MgText Title;

        public GameObject HighlightDialogButtonPrefab;
        public GameObject DefaultDialogButtonPrefab;

        /// <summary>
        /// The title is drawn in PanelAccentColor; a priority option's outline in
        /// ButtonAccentColor and every other option's in DefaultOutlineColor.
        /// </summary>
        public Color PanelAccentColor;
        public Color ButtonAccentColor;
        public Color DefaultOutlineColor;
    }
}
