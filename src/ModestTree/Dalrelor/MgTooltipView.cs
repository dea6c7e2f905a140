/*
 * Inspector-wired holder for the tooltip's canvas, text, background image and canvas group,
 * exposed read-only. The controller sets the text and group alpha and moves the background,
 * clamped by the canvas's rect width.
 */
using Zenject;
using UnityEngine;
using ModestTree.Util;
using UnityEngine.Assertions;

namespace ModestTree.Dalrelor
{
    public class MgTooltipView : MonoBehaviour
    {
        [SerializeField]
        MgCanvas _canvas;

        [SerializeField]
        MgText _text;

        [SerializeField]
        MgImage _background;

        [SerializeField]
        CanvasGroup _canvasGroup;

        public CanvasGroup CanvasGroup
        {
            get
            {
                return _canvasGroup;
            }
        }

        public MgCanvas Canvas
        {
            get
            {
                return _canvas;
            }
        }

        public MgText Text
        {
            get
            {
                return _text;
            }
        }

        public MgImage Background
        {
            get
            {
                return _background;
            }
        }
    }
}
