/*
 * Only a root control and a container RectTransform, with no logic.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectSyncView : UiView
    {
        public MgControl Root;
        public RectTransform ContainerPanel;
    }
}
