/*
 * A prefab component for one type's label, which sets text, background color and group alpha.
 * Alpha goes through a CanvasGroup, so the text and its background fade together.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingTypeLabelView : MonoBehaviour
    {
        [SerializeField]
        MgText _label = null;

        [SerializeField]
        MgImage _textBackground = null;

        [SerializeField]
        CanvasGroup _canvasGroup = null;

        /// <summary>
        /// Returns the text background, which the handler positions as the label's root.
        /// </summary>
        public MgImage RootPanel
        {
            get { return _textBackground; }
        }

        public float Alpha
        {
            set { _canvasGroup.alpha = value; }
        }

        public string Text
        {
            set { _label.text = value; }
            get { return _label.text; }
        }

        /// <summary>
        /// Only the background is tinted; the text color is left as it is in the prefab.
        /// </summary>
        public Color Color
        {
            set { _textBackground.color = value; }
        }

        public class Factory : PlaceholderFactory<MgDebuggingTypeLabelView>
        {
        }

        [Serializable]
        public class Settings
        {
        }
    }
}
