/*
 * Makes up a progress indicator: root, container, click blocker image, background and progress
 * images, and a progress text; no value is computed here.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitUnboundedProgressIndicatorView : UiView
    {
        public MgControl Root;
        public MgControl ContainerPanel;
        public MgImage ClickblockerImage;
        public MgImage ProgressBackgroundImage;
        public MgImage ProgressImage;
        public MgText ProgressText;
    }
}
