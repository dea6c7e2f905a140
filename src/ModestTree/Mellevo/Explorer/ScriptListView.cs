/*
 * Holds a collapsible script list: a header with a background, an expand toggle, an add button,
 * count and title texts, and a vertical layout for the rows.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ScriptListView : UiView
    {
        public MgControl Root;
        public MgControl Header;
        public MgImage HeaderBackground;
        public MgToggle ExpandToggle;
        public MgButton AddButton;

        public MgText CountText;
        public MgText TitleText;

        public MgVerticalLayoutHandler Content;
    }
}
