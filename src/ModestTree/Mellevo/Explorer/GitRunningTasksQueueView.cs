/*
 * Contains the running tasks popup: root, container, click blocker, the tasks queue list, and a
 * text for when no tasks run.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitRunningTasksQueueView : UiView
    {
        public MgControl Root;
        public MgControl ContainerPanel;
        public MgControl Clickblocker;
        public MgList TasksQueueList;
        public MgText NoRunningTasksText;
    }
}
