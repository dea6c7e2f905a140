/*
 * Holds the widgets of one row in a lesson list and the colors that style it: one color block per
 * selection state and one text color per enabled state.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonRowView : UiView
    {
        [UiTagRoot]
        public MgControl RootPanel;

        [UiTagRoot]
        public MgButton LessonButton;

        [UiTag("txt_label")]
        public MgText LessonName;

        public MgImage Outline;


        public MgColorBlock SelectedColors;

        public MgColorBlock UnselectedColors;

        //text colors for the normal and disabled states.
        public Color TextNormalColor;

        public Color TextDisabledColor;
    }
}
