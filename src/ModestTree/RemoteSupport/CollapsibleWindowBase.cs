/*
 * Base for a collapsible side panel. PerformLayout parents the main panel to the container and
 * anchors it to the edge named by CollapsedSide. GetLength gives the split window its size: 80
 * when collapsed and 300 otherwise. The split window sets the collapsed state on each layout pass,
 * and an override state other than Unset takes precedence over it. The enums and interfaces define
 * the sides, the override values and the layout strategy contract.
 */
using ModestTree.DorriZa;
using UnityEngine;

namespace ModestTree.RemoteSupport
{
    public abstract class CollapsibleWindowBase : WindowBase, ICollapsibleWindow
    {
        private bool _collapsed;
        private OverrideCollapsedState _overrideCollapsed;

        public abstract CollapseWindowSide CollapsedSide { get; }
        
        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            switch (CollapsedSide)
            {
                // Left and Bottom share the same anchoring, left horizontally and bottom
                // vertically.
                case CollapseWindowSide.Left:
                case CollapseWindowSide.Bottom:
                    MainPanel.SetParent(container, false);
                    MainPanel.SetRect(HorzAnchor.Left, HorzEdge.Left, bounds);
                    MainPanel.SetRect(VertAnchor.Bottom, VertEdge.Bottom, bounds);
                    break;

                case CollapseWindowSide.Right:
                    MainPanel.SetParent(container, false);
                    MainPanel.SetRect(HorzAnchor.Right, HorzEdge.Right, bounds);
                    MainPanel.SetRect(VertAnchor.Bottom, VertEdge.Bottom, bounds);
                    break;

                case CollapseWindowSide.Top:
                    MainPanel.SetParent(container, false);
                    MainPanel.SetRect(HorzAnchor.Left, HorzEdge.Left, bounds);
                    MainPanel.SetRect(VertAnchor.Top, VertEdge.Top, bounds);
                    break;

                default:
                    Assert.CreateException("CollapsedSide is not set");
                    break;
            }
        }

        public virtual int GetLength(Rect bounds)
        {
            // Example: with the override Unset and _collapsed true, the result is 80. With the
            // override UnCollapsed, it is 300 whatever _collapsed holds. The bounds argument does
            // not affect the result.
            int collapsedWidth = 80;
            int fullWith = 300;

            bool isCollapsed = _collapsed;

            // Unset matches no case, so the value set by SetCollapsedState stands.
            switch (_overrideCollapsed)
            {
                case OverrideCollapsedState.Collapsed:
                {
                    isCollapsed = true;
                    break;
                }
                case OverrideCollapsedState.UnCollapsed:
                {
                    isCollapsed = false;
                    break;
                }
            }

            return isCollapsed ? collapsedWidth : fullWith;
        }

        /// <summary>
        /// The override holds until it is set back to Unset, whatever later layout passes decide.
        /// </summary>
        public virtual void SetOverrideCollapsedState(OverrideCollapsedState collapsed)
        {
            _overrideCollapsed = collapsed;
        }

        public virtual void SetCollapsedState(bool collapsed)
        {
            _collapsed = collapsed;
        }
    }

    public enum OverrideCollapsedState
    {
        Unset,
        Collapsed,
        UnCollapsed
    }

    public enum CollapseWindowSide
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// Decides from the bounds whether the panel is collapsed, then places the panel and the
    /// content window in the container, given the panel's length.
    /// </summary>
    public interface ICollapsibleWindowLayoutStrategy
    {
        bool IsCollapsed(Rect rectBounds);

        void PerformLayout(object parent, CollapsibleWindowBase collapsibleWindow, IWindow contentWindow,
            RectTransform container, Rect bounds, int collapsibleLength);
    }

    public interface ICollapsibleWindow : IWindow
    {
        CollapseWindowSide CollapsedSide { get; }

        int GetLength(Rect bounds);
        void SetCollapsedState(bool collapsed);
        void SetOverrideCollapsedState(OverrideCollapsedState collapsed);
    }
}
