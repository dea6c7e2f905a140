/*
 * A prefab component that draws a colored outline over a control. Alpha goes through a CanvasGroup
 * so the outline and its fill fade together.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingTypeRectView : MonoBehaviour
    {
        [SerializeField]
        CanvasGroup _canvasGroup = null;

        [SerializeField]
        MgImage _fillBackground = null;

        [SerializeField]
        MgImage _rootPanel = null;

        public MgImage RootPanel
        {
            get { return _rootPanel; }
        }

        public float Alpha
        {
            set { _canvasGroup.alpha = value; }
        }

        public Color Color
        {
            // The outline uses the full color, and the fill uses the same RGB at alpha 0.2, so the
            // control underneath stays visible.
            set
            {
                _rootPanel.color = value;
                _fillBackground.color = new Color(value.r, value.g, value.b, 0.2f);
            }
        }

        public class Factory : PlaceholderFactory<MgDebuggingTypeRectView>
        {
        }
    }
}
