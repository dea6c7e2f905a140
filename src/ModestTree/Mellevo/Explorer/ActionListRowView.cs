/*
 * Holds the controls of one row in an action list: the root button, its label text, and two color
 * blocks for the selected and unselected states.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class ActionListRowView : UiView
    {
        [UiTagRoot()]
        public MgButton RootButton;
        [UiTag("txt_label")]
        public MgText LabelText;

        public ColorBlock SelectedColors;
        public ColorBlock UnselectedColors;
    }
}
