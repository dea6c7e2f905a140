/*
 * Defines the changes screen: a tab, a changes list, and local and server root panels. Local and
 * remote no-data panels sit alongside, with buttons to commit, fetch and merge, and discard
 * selected entries under a select-all toggle.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectChangesView : UiView
    {
        public MgControl Root;
        public MgButton PreviousScreenButton;
        public MgTab ChangesTab;
        public MgToggle SelectAllDiscardToggle;
        public MgControl LocalChangesRootPanel;
        public MgControl LocalNoDataPanel;
        public MgControl RemoteNoDataPanel;
        public MgButton CommitChangesButton;
        public MgList ChangesList;
        public MgButton FetchMergeChangesButton;
        public MgControl ServerChangesRootPanel;
        public MgButton DiscardSelectedButton;
    }
}
