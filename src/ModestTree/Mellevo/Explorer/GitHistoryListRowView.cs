/*
 * Describes one history row: commit message, date and author texts, a revert button, and an expand
 * checkbox beside a nested list of that commit's changes.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitHistoryListRowView : UiView
    {
        public MgControl Root;
        public MgText CommitMessageText;
        public MgToggle ExpandCheckbox;
        public MgText DateText;
        public MgText AuthorText;
        public MgButton RevertButton;
        public MgList CommitChangesList;
    }
}
