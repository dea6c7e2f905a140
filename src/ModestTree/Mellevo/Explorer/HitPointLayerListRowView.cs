/*
 * Holds one row of a hit-point layer list: a root panel, a divider image, and a content control
 * for the row's contents.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointLayerListRowView : UiView
    {
        public MgControl RootPanel;
        public MgImage Divider;

        public MgControl Content;
    }
}
