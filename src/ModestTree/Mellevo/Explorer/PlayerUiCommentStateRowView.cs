/*
 * Holds a comment-state row's root-tagged control plus an untagged label and toggle.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiCommentStateRowView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        public MgText Label;

        public MgToggle Toggle;
    }
}
