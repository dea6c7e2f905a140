/*
 * Pairs a history list with its header control and a filter input; nothing here applies the
 * filter.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectHistoryListView : UiView
    {
	    public MgControl HistoryListHeader;
        public MgList HistoryList;
        public MgInputField HistoryFilterInputField;
    }
}
