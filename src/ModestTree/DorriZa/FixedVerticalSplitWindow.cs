/*
 * Stacks two child windows vertically inside this window's own panel. One part gets a fixed height
 * and the other takes the rest of the bounds. Assigning a different child through either property
 * asks the window manager to redo the layout. Dispose disposes the bottom child, then the top one,
 * then runs the base disposal.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class FixedVerticalSplitWindow : WindowBase
    {
        readonly WindowManager _windowManager;

        IWindow _topWindow;
        IWindow _bottomWindow;
        RectTransform _mainPanel;

        public FixedVerticalSplitWindow(WindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public override RectTransform MainPanel
        {
            get { return _mainPanel; }
        }

        public float BottomSize
        {
            get;
            set;
        }

        public float TopSize
        {
            get;
            set;
        }

        public IWindow TopWindow
        {
            get
            {
                return _topWindow;
            }
            set
            {
                // Only a real change triggers InvalidateLayout, so setting the same window again
                // does not force a relayout.
                if (_topWindow != value)
                {
                    _topWindow = value;
                    _windowManager.InvalidateLayout();
                }
            }
        }

        public IWindow BottomWindow
        {
            get
            {
                return _bottomWindow;
            }
            set
            {
                if (_bottomWindow != value)
                {
                    _bottomWindow = value;
                    _windowManager.InvalidateLayout();
                }
            }
        }

        [Inject]
        public void Initialize()
        {
            _mainPanel = new GameObject("Fixed Vertical Split").AddComponent<RectTransform>();
            // Both sizes start at -1, leaving neither part fixed until a caller sets one.
            BottomSize = -1;
            TopSize = -1;
        }

        public override void Dispose()
        {
            if (_bottomWindow != null)
            {
                _bottomWindow.Dispose();
                _bottomWindow = null;
            }

            if (_topWindow != null)
            {
                _topWindow.Dispose();
                _topWindow = null;
            }

            base.Dispose();
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(parent, container, bounds);

            Rect topBounds;
            Rect bottomBounds;

            // A positive BottomSize is checked first. Example: height 400 and BottomSize 100 give
            // the bottom rect y 0, height 100 and the top rect y 100, height 300. With BottomSize
            // -1 and TopSize 80, the bottom is 320 high and the top starts at y 320 with height
            // 80.
            if (BottomSize > 0)
            {
                bottomBounds = new Rect(0, 0, bounds.width, BottomSize);
                topBounds = new Rect(0, BottomSize, bounds.width, bounds.height - BottomSize);
            }
            else
            {
                bottomBounds = new Rect(0, 0, bounds.width, bounds.height - TopSize);
                topBounds = new Rect(0, bounds.height - TopSize, bounds.width, TopSize);
            }

            // Both children must be assigned before layout. Each gets a full-width rect relative
            // to this window's panel, bottom first, then top.
            _bottomWindow.PerformLayout(this, _mainPanel, bottomBounds);
            _topWindow.PerformLayout(this, _mainPanel, topBounds);
        }

        public class Factory : PlaceholderFactory<FixedVerticalSplitWindow>
        {
        }
    }
}
