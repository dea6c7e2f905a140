/*
 * Holds references for one navigation bar button: a root panel, the button, its icon, three icon
 * colors and two color blocks, with every field carrying a UiTag or UiTagRoot attribute and no
 * logic here.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class NavBarButtonView : UiView
    {
        [UiTagRoot]
        public MgControl RootPanel;

        [UiTag("NavButton")]
        public MgButton Button;

        [UiTag("Icon")]
        public MgImage Icon;

        [UiTag("SelectedIconColor")]
        public Color SelectedIconColor;

        [UiTag("DefaultIconColor")]
        public Color DefaultIconColor;

        [UiTag("DisabledIconColor")]
        public Color DisabledIconColor;

        [UiTag("DefaultColors")]
        public MgColorBlock DefaultColorBlock;

        [UiTag("SelectedColors")]
        public MgColorBlock SelectedColorBlock;
    }
}
