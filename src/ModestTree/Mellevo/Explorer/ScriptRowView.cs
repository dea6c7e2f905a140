/*
 * Holds one script row: a root panel, a background image and a content control.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ScriptRowView : UiView
    {
        public MgControl RootPanel;
        public MgImage Background;
        public MgControl Content;
    }
}
