/*
 * Holds references to the parts of a toast prefab that ToastHandler fills in, fades through
 * CanvasGroup and destroys through Root's game object.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class ToastView : UiView
    {
        public MgControl Root;
        public CanvasGroup CanvasGroup;

        public MgControl IconPanel;
        public MgImage IconImage;

        public MgText TitleText;
        public MgButton CloseButton;

        public MgText MessageText;

        public MgImage BackgroundFill;
        public MgImage BackgroundBorder;
    }
}
