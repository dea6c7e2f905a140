/*
 * Declares, with no behaviour, the parts of one menu option: a root-tagged button, a tagged label,
 * an untagged icon, and text and icon colors for default, selected and disabled states.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class MenuOptionView : UiView
    {
        [UiTagRoot]
        public MgButton Button;

        [UiTag("txt_label")]
        public MgText Label;

        public MgImage Icon;

        public Color DefaultTextColor;
        public Color DefaultIconColor;

        public Color SelectedTextColor;
        public Color SelectedIconColor;

        public Color DisabledTextColor;
        public Color DisabledIconColor;

        public MgColorBlock DefaultColorBlock;
        public MgColorBlock SelectedColorBlock;
    }
}
