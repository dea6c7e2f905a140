/*
 * Holds one option row: a root control, a label, and the toggle for that option.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiOptionRowView : UiView
    {
        public MgControl Root;
        public MgText Label;
        public MgToggle OptionToggle;
    }
}
