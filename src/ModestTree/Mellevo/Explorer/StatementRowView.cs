/*
 * Holds one statement row: the root button, a name text tagged txt_label, a second text tagged
 * StateObject, a delete button, and color blocks for the selected and unselected states.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class StatementRowView : UiView
    {
        [UiTagRootAttribute()]
        public MgButton StatementRowButton;
        [UiTag("txt_label")]
        public MgText StatementName;
        [UiTag("StateObject")]
        public MgText StatementSubName;
        public MgButton DeleteButton;

        public ColorBlock SelectedColors;
        public ColorBlock UnselectedColors;
    }
}
