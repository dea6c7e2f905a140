/*
 * Declares the parts of one invites room entry: the root, bound by UiTagRoot, and four text
 * labels, each bound by UiTag, plus four public colors that nothing in this class assigns.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class InvitesRoomView : UiView
    {
        [UiTagRoot] public MgControl RootPanel;

        [UiTag("txt_label")] public MgText Text;
        [UiTag("LeftBottomSubLabel")] public MgText SubText;
        [UiTag("RightTopSubLabel")] public MgText MajorTime;
        [UiTag("RightBottomSubLabel")] public MgText MinorTime;

        public Color UnusedProjectColor;
        public Color SingleProjectColor;
        public Color MultipleProjectsColor;
        public Color SecondaryTextColor;
    }
}
