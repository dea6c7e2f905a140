/*
 * Holds one script list row: a root panel, remove and drag buttons, a background image, a padding
 * control and a content control.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ScriptListRowView : UiView
    {
        public MgControl RootPanel;

        public MgButton RemoveButton;
        public MgButton DragButton;

        public MgImage Background;

        public MgControl Padding;
        public MgControl Content;
    }
}
