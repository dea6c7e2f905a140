/*
 * Shows one server commit with message, change date and author name texts, and no logic.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ServerCommitsListRowView : UiView
    {
        public MgText CommitMessageText;
        public MgText ChangeDateText;
        public MgText AuthorNameText;
    }
}
