/*
 * Arranges child dock nodes left to right across this node's bounds, with a draggable splitter
 * control between each neighbouring pair. PerformDockLayout first brings the splitter count to one
 * fewer than the child count, then scales each child's stored width so all children fill the space
 * the splitters leave, and lays out each child in turn. Dragging a splitter moves width from one
 * neighbour to the other, within a minimum width, and invalidates the window manager's layout;
 * hover and drag flags pick the cursor shape. OptimizeDockLayout returns after its first change,
 * so a caller wanting a fully simplified tree must call it until it returns false.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using System;
using Zenject;
using UniRx;
using ModestTree;
using ModestTree.Util.Debugging;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Children are ordered left to right, and _splitters[i] always sits between _children[i] and
    /// _children[i + 1].
    /// </summary>
    public class DockHorizontalFlow : DockNodeBase
    {
        readonly List<DockNode> _children = new List<DockNode>();
        readonly List<MgMonoControl> _splitters = new List<MgMonoControl>();
        readonly DockSplitterFactory _splitterFactory;
        readonly WindowManager _windowManager;
        readonly CursorManager _cursorManager;
        readonly DockSplitterHelper _splitHelper;

        /// <summary>
        /// Mouse canvas position at the last drag step that was actually applied; each drag delta
        /// is measured from here.
        /// </summary>
        Vector2 _dragLastRaycastCanvasPos;
        /// <summary>
        /// Both flags feed UpdateCursor, so the resize cursor shows while either is set.
        /// </summary>
        bool _isMouseOverSplitter;
        bool _isDraggingSplitter;

        public DockHorizontalFlow(
            DockRoot root,
            WindowManager windowManager,
            CursorManager cursorManager,
            DockSplitterFactory splitterFactory,
            DockSplitterHelper splitHelper)
            : base(root)
        {
            _splitterFactory = splitterFactory;
            _windowManager = windowManager;
            _cursorManager = cursorManager;
            _splitHelper = splitHelper;
        }

        public int ChildCount
        {
            get { return _children.Count; }
        }

        public List<DockNode> Children
        {
            get { return _children; }
        }

        public DockNode GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// The child is told to drop its parent before the list slot is removed; an index outside
        /// the list throws from List.
        /// </summary>
        public void DetachChild(int index)
        {
            _children[index].DetachParent(this);
            _children.RemoveAt(index);
        }

        public void AddChild(DockNode child)
        {
            child.AssignParent(this);
            _children.Add(child);
        }

        public void InsertChild(int index, DockNode child)
        {
            child.AssignParent(this);
            _children.Insert(index, child);
        }

        /// <summary>
        /// Keeps the same slot, so the new child inherits the old one's position and splitters.
        /// </summary>
        public void SetChild(int index, DockNode child)
        {
            _children[index].DetachParent(this);
            child.AssignParent(this);
            _children[index] = child;
        }

        /// <summary>
        /// optimizedAway means OptimizeDockLayout has already moved every child elsewhere, so the
        /// list must be empty; otherwise the whole subtree is detached and disposed.
        /// </summary>
        public override void Dispose(bool optimizedAway)
        {
            Assert.That(!HasDisposed);

            if (optimizedAway)
            {
                Assert.That(_children.Count == 0);
            }
            else
            {
                foreach (var child in _children)
                {
                    child.DetachParent(this);
                    child.Dispose(false);
                }
                _children.Clear();
            }

            // Splitters are GameObjects under the root's layout transform, so they are destroyed
            // here in both cases.
            DestroySplitters();

            base.Dispose(optimizedAway);
        }

        /// <summary>
        /// Visible width comes from the splitter's first child RectTransform, not from its click
        /// area.
        /// </summary>
        float GetSplitterWidth(int index)
        {
            return _splitters[index].RectTransform.GetChild(0).GetComp<RectTransform>().rect.width;
        }

        public override void PerformDockLayout()
        {
            // Runs first because GetSplitterWidth indexes _splitters, which must match the current
            // child count.
            InitializeSplitters();

            var splitterTotalWidth = 0f;

            for (var i = 0; i < _splitters.Count; i++)
            {
                splitterTotalWidth += this.GetSplitterWidth(i);
            }

            var origTotalWidth = 0f;

            for (var i = 0; i < _children.Count; i++)
            {
                origTotalWidth += _children[i].DockBounds.width;
            }

            // Example: width 300 with two 4-wide splitters leaves 292; children stored at 100, 100
            // and 100 give origTotalWidth 300, so the first two become 100 / 300 * 292 ≈ 97.33
            // each.
            var remainingWidth = DockBounds.width - splitterTotalWidth;
            var xVal = 0f;

            for (var i = 0; i < _children.Count - 1; i++)
            {
                var child = _children[i];

                float childWidth = child.DockBounds.width / origTotalWidth * remainingWidth;
                child.DockBounds.Set(
                    DockBounds.x + xVal, DockBounds.y,
                    childWidth, DockBounds.height);
                child.PerformDockLayout();
                xVal += childWidth;

                var splitterWidth = this.GetSplitterWidth(i);
                // The splitter is positioned at the centre of the gap it occupies.
                var splitterInternalPos = new Vector2(DockBounds.x + xVal + 0.5f * splitterWidth, DockBounds.y);

                xVal += splitterWidth;

                // The clickable area uses the helper's SplitterClickSize, which can differ from
                // the visible width.
                var splitterClickSize = new Vector2(_splitHelper.SplitterClickSize, DockBounds.height);
                _splitHelper.LayoutHorizontalSplitter(_splitters[i], splitterInternalPos, splitterClickSize);
            }

            if (_children.Count > 0)
            {
                var last = _children[_children.Count - 1];
                // The last child takes whatever width is left, so rounding never leaves a gap; in
                // the example xVal is about 202.67 and the last child gets about 97.33.
                last.DockBounds.Set(DockBounds.x + xVal, DockBounds.y, DockBounds.width - xVal, DockBounds.height);
                last.PerformDockLayout();
            }
        }

        public override void DetachChild(DockNode child)
        {
            // If child is not in the list, IndexOf gives -1 and the indexed call throws.
            var index = _children.IndexOf(child);
            DetachChild(index);
        }

        public override void ReplaceChild(DockNode oldChild, DockNode newChild)
        {
            var index = _children.IndexOf(oldChild);
            SetChild(index, newChild);
        }

        /// <summary>
        /// Returns null when pos falls in no child's bounds, such as inside a splitter gap.
        /// </summary>
        public override DockNode FindNode(Vector2 pos)
        {
            for (var i = 0; i < _children.Count; i++)
            {
                if (_children[i].DockBounds.Contains(pos))
                {
                    return _children[i].FindNode(pos);
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first in child order; the first match wins.
        /// </summary>
        public override DockNode FindNode(IWindow window)
        {
            for (var i = 0; i < _children.Count; i++)
            {
                var node = _children[i].FindNode(window);

                if (node != null)
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Pre-order: this node is added before its descendants.
        /// </summary>
        public override void FlattenNodes(List<DockNode> allNodes)
        {
            allNodes.Add(this);

            for (var i = 0; i < _children.Count; i++)
            {
                _children[i].FlattenNodes(allNodes);
            }
        }

        // Returns true if layout was changed
        public override bool OptimizeDockLayout()
        {
            // Walks from the last child to the first and returns right after any change, because
            // _children may no longer match the indices.
            for (var i = _children.Count - 1; i >= 0; i--)
            {
                var child = _children[i];

                if (child.OptimizeDockLayout())
                {
                    return true;
                }

                var horizontalFlowChild = child as DockHorizontalFlow;

                if (horizontalFlowChild != null)
                {
                    DetachChild(i);

                    // Grandchildren are inserted at the same index in reverse order, so A, B, C
                    // end up as A, B, C in this flow.
                    for (var k = horizontalFlowChild.ChildCount - 1; k >= 0; k--)
                    {
                        var grandChild = horizontalFlowChild.GetChild(k);
                        horizontalFlowChild.DetachChild(k);
                        InsertChild(i, grandChild);
                    }

                    // The nested flow is now empty, which satisfies Dispose's assertion for
                    // optimizedAway.
                    horizontalFlowChild.Dispose(true);
                    return true;
                }
            }

            // An empty flow removes itself from its parent.
            if (_children.Count == 0)
            {
                DockParent.DetachChild(this);
                Dispose(true);
                return true;
            }

            // A flow with one child is replaced in its parent by that child.
            if (_children.Count == 1)
            {
                var child = _children[0];
                DetachChild(0);
                DockParent.ReplaceChild(this, child);
                Dispose(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Target count is children minus one, or zero when there are no children; surplus
        /// splitters are removed from the end.
        /// </summary>
        void InitializeSplitters()
        {
            var desiredSplitterCount = _children.Count == 0 ? 0 : _children.Count - 1;

            while (_splitters.Count < desiredSplitterCount)
            {
                var splitter = _splitterFactory.Create("FlowHorizontalSplitter_Panel");
                // Parented with worldPositionStays false, so the splitter keeps its local layout
                // values under the root's layout transform.
                splitter.RectTransform.SetParent(DockRoot.LayoutTransform, false);

                // Each lambda captures its splitter so a handler knows which one fired; AddTo ties
                // each subscription to that splitter's lifetime.
                splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
                splitter.DragSourceTickStream.Subscribe(x => OnSplitterDragTick(x, splitter)).AddTo(splitter);
                splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
                splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
                splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

                _splitters.Add(splitter);
            }

            while (_splitters.Count > desiredSplitterCount)
            {
                var splitterToDestroy = _splitters[_splitters.Count - 1];
                _splitters.RemoveAt(_splitters.Count - 1);
                GameObject.Destroy(splitterToDestroy.gameObject);
            }
        }

        void OnSplitterMouseEnter(MgMouseEnterArgs args, MgGraphic splitter)
        {
            // Marks the event as consumed.
            args.Use();
            _isMouseOverSplitter = true;
            UpdateCursor();
        }

        void UpdateCursor()
        {
            if (_isMouseOverSplitter || _isDraggingSplitter)
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.ResizeHorizontal;
            }
            else
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.Arrow;
            }
        }

        /// <summary>
        /// Only the hover flag is cleared, so the resize cursor stays while a drag continues off
        /// the splitter.
        /// </summary>
        void OnSplitterMouseExit(MgMouseExitArgs args, MgGraphic splitter)
        {
            _isMouseOverSplitter = false;
            UpdateCursor();
        }

        void OnSplitterDragEnd(MgDragEndArgs args, MgGraphic splitter)
        {
            _isDraggingSplitter = false;
            UpdateCursor();
        }

        void OnSplitterMouseDown(MgMouseDownArgs args, MgGraphic splitter)
        {
            // Takes the drag and records its start position for the first delta.
            args.UseForDrag(null);
            _dragLastRaycastCanvasPos = args.GetMouseCanvasPosition(splitter.MgCanvas);
            _isDraggingSplitter = true;
            UpdateCursor();
        }

        void OnSplitterDragTick(MgDragTickArgs args, MgGraphic splitter)
        {
            UpdateCursor();

            var raycastCanvasPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

            // Ticks with no canvas position are ignored.
            if (!raycastCanvasPos.HasValue)
                return;

            var delta = raycastCanvasPos.Value.x - this._dragLastRaycastCanvasPos.x;

            // Splitter i resizes children i and i + 1.
            var splitterIndex = _splitters.IndexOf(splitter);

            var beforeDockBounds = _children[splitterIndex].DockBounds;
            var afterDockBounds = _children[splitterIndex + 1].DockBounds;

            // Example: a delta of +10 widens the left child from 100 to 110 and moves the right
            // child's x by 10 while shrinking it from 100 to 90.
            beforeDockBounds.width += delta;
            afterDockBounds.x += delta;
            afterDockBounds.width -= delta;

            const float minPanelWidth = 28;

            // If either side would fall below 28, nothing is written and the stored position
            // stays, so later deltas keep measuring from the last accepted point.
            if (beforeDockBounds.width >= minPanelWidth
                && afterDockBounds.width >= minPanelWidth)
            {
                _dragLastRaycastCanvasPos = raycastCanvasPos.Value;
                // The new widths become the proportions the next PerformDockLayout scales from.
                _children[splitterIndex].DockBounds = beforeDockBounds;
                _children[splitterIndex + 1].DockBounds = afterDockBounds;
                _windowManager.InvalidateLayout();
            }
        }

        /// <summary>
        /// Removes from the end until none remain, destroying each GameObject.
        /// </summary>
        void DestroySplitters()
        {
            while (_splitters.Count > 0)
            {
                var splitterToDestroy = _splitters[_splitters.Count - 1];
                _splitters.RemoveAt(_splitters.Count - 1);
                GameObject.Destroy(splitterToDestroy.gameObject);
            }
        }

        /// <summary>
        /// Zenject placeholder factory used to create flows with their injected dependencies.
        /// </summary>
        public class Factory : PlaceholderFactory<DockHorizontalFlow>
        {
        }
    }
}
