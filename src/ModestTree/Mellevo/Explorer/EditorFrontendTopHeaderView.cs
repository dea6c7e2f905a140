/*
 * Keeps the top header's root control, the RectTransform that hosts the profile header, and a
 * click blocker.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class EditorFrontendTopHeaderView : UiView
    {
        public MgControl Root;
        public RectTransform ProfileHeaderPanel;
        public MgControl Clickblocker;
    }
}
