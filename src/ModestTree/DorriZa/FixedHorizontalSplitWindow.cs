/*
 * Lays out two child windows side by side inside this window's own panel. One side gets a fixed
 * width and the other takes the rest. Assigning a different child through either property asks the
 * window manager to redo the layout. Dispose disposes the right child, then the left, then runs
 * the base disposal.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class FixedHorizontalSplitWindow : WindowBase
    {
        readonly WindowManager _windowManager;

        IWindow _leftWindow;
        IWindow _rightWindow;
        RectTransform _mainPanel;

        public FixedHorizontalSplitWindow(WindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public override RectTransform MainPanel
        {
            get { return _mainPanel; }
        }

        public float LeftSize
        {
            get;
            set;
        }

        public float RightSize
        {
            get;
            set;
        }

        public IWindow LeftWindow
        {
            get
            {
                return _leftWindow;
            }
            set
            {
                // Only a real change triggers InvalidateLayout, so assigning the same window again
                // costs no relayout.
                if (_leftWindow != value)
                {
                    _leftWindow = value;
                    _windowManager.InvalidateLayout();
                }
            }
        }

        public IWindow RightWindow
        {
            get
            {
                return _rightWindow;
            }
            set
            {
                if (_rightWindow != value)
                {
                    _rightWindow = value;
                    _windowManager.InvalidateLayout();
                }
            }
        }

        [Inject]
        public void Initialize()
        {
            _mainPanel = new GameObject("Fixed Horizontal Split").AddComponent<RectTransform>();
            // Both sizes start at -1, so neither side is fixed until a caller sets one.
            LeftSize = -1;
            RightSize = -1;
        }

        public override void Dispose()
        {
            if (_rightWindow != null)
            {
                _rightWindow.Dispose();
                _rightWindow = null;
            }

            if (_leftWindow != null)
            {
                _leftWindow.Dispose();
                _leftWindow = null;
            }

            base.Dispose();
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(parent, container, bounds);

            Rect leftBounds;
            Rect rightBounds;

            // A positive LeftSize wins over RightSize. Example: width 500 and LeftSize 120 give
            // the left rect x 0, width 120 and the right rect x 120, width 380. With LeftSize -1
            // and RightSize 150, the left is 350 wide and the right starts at x 350 with width
            // 150.
            if (LeftSize > 0)
            {
                leftBounds = new Rect(0, 0, LeftSize, bounds.height);
                rightBounds = new Rect(LeftSize, 0, bounds.width - LeftSize, bounds.height);
            }
            else
            {
                leftBounds = new Rect(0, 0, bounds.width - RightSize, bounds.height);
                rightBounds = new Rect(bounds.width - RightSize, 0, RightSize, bounds.height);
            }

            // Both children must be set before layout, since each is called directly. They are
            // placed in this window's panel with coordinates relative to it, not in the caller's
            // container.
            _leftWindow.PerformLayout(this, _mainPanel, leftBounds);
            _rightWindow.PerformLayout(this, _mainPanel, rightBounds);
        }

        public class Factory : PlaceholderFactory<FixedHorizontalSplitWindow>
        {
        }
    }
}
