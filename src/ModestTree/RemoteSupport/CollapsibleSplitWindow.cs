/*
 * Lays out a split window with a collapsible panel next to a content window. SetWindows must
 * supply both windows before layout. On each layout pass, the strategy decides from the bounds
 * whether the panel is collapsed, and the panel reports its resulting length. The strategy then
 * divides the bounds between the two windows. The default strategy collapses at or below a minimum
 * width and places the panel to the left of the content.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.RemoteSupport
{
    public abstract class CollapsibleSplitWindow : WindowBase
    {
        private readonly WindowManager _windowManager;
        private readonly ICollapsibleWindowLayoutStrategy _windowLayoutStrategy;

        private IWindow _contentWindow;
        private CollapsibleWindowBase _collapsibleWindow;

        public CollapsibleSplitWindow(WindowManager windowManager, ICollapsibleWindowLayoutStrategy windowLayoutStrategy)
        {
            _windowManager = windowManager;
            _windowLayoutStrategy = windowLayoutStrategy;
        }

        public void SetWindows(CollapsibleWindowBase collapsibleWindow, IWindow contentWindow)
        {
            _collapsibleWindow = collapsibleWindow;
            _contentWindow = contentWindow;

            // Asks for a relayout so the new windows are placed on the next layout pass.
            _windowManager.InvalidateLayout();
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            Assert.That(_collapsibleWindow != null && _contentWindow != null);

            base.PerformLayout(parent, container, bounds);

            // The collapsed state must be set before GetLength, because GetLength reads that state
            // unless an override is set.
            bool isCollapsed = _windowLayoutStrategy.IsCollapsed(bounds);
            _collapsibleWindow.SetCollapsedState(isCollapsed);
            
            var collapsibleLength = _collapsibleWindow.GetLength(bounds);

            _windowLayoutStrategy.PerformLayout(this, _collapsibleWindow, _contentWindow, MainPanel, bounds, collapsibleLength);
        }
    }

    public class DefaultCollapsibleWindowLayoutStrategy : ICollapsibleWindowLayoutStrategy
    {
        private readonly int _minimumWidth;

        public DefaultCollapsibleWindowLayoutStrategy(int minimumWidth)
        {
            _minimumWidth = minimumWidth;
        }

        /// <summary>
        /// Example: with a minimum width of 600, bounds that are 600 wide collapse and bounds that
        /// are 601 wide do not.
        /// </summary>
        public bool IsCollapsed(Rect rectBounds)
        {
            return rectBounds.width <= _minimumWidth;
        }

        public void PerformLayout(object parent, CollapsibleWindowBase collapsibleWindow, IWindow contentWindow, RectTransform container, Rect bounds, int collapsibleLength)
        {
            var collapsibleBounds = bounds;

            collapsibleBounds.width = collapsibleLength;

            collapsibleWindow.PerformLayout(parent, container, collapsibleBounds);

            // Example: bounds at x 0 that are 1000 wide, with a length of 300, give the panel 0 to
            // 300 and the content x 300 with width 700.
            var headerContentRectBounds = bounds;

            headerContentRectBounds.x = collapsibleLength;
            headerContentRectBounds.width -= collapsibleLength;
            contentWindow.PerformLayout(parent, container, headerContentRectBounds);
        }
    }
}
