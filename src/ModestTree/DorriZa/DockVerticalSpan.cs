/*
 * Lays out one dock node as a vertical stack. One list of children is docked from the top edge
 * downward, another from the bottom edge upward, and an optional fill child takes the height left
 * between them. PerformDockLayout first syncs one draggable splitter per docked child, then places
 * each child and the splitter in the gap after it, and then hands the remaining band to the fill.
 * Dragging a splitter changes only that child's stored height and asks the window manager for a
 * relayout, so the fill grows or shrinks on the next pass. OptimizeDockLayout makes at most one
 * structural change per call: it flattens nested spans and flows into these lists, promotes a
 * child to fill, or collapses this span into its parent, and it reports whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Each Add, Insert, Set and Detach method below pairs the child's parent link change with the
    /// list change, so the link and the list membership move together.
    /// </summary>
    public class DockVerticalSpan : DockNodeBase
    {
        /// <summary>
        /// Used only to request a relayout after a splitter drag step changes a child's height.
        /// </summary>
        readonly WindowManager _windowManager;
        readonly DockSplitterFactory _splitterFactory;
        /// <summary>
        /// The child that absorbs the space between the two docked stacks; null means there is no
        /// fill.
        /// </summary>
        DockNode _fill;
        CursorManager _cursorManager;
        /// <summary>
        /// Supplies the splitter hit size and positions each splitter during layout.
        /// </summary>
        DockSplitterHelper _splitHelper;

        public DockVerticalSpan(
            DockRoot root, WindowManager windowManager, CursorManager cursorManager,
            DockSplitterFactory splitterFactory, DockSplitterHelper splitHelper)
            : base(root)
        {
            _windowManager = windowManager;
            _cursorManager = cursorManager;
            _splitterFactory = splitterFactory;
            _splitHelper = splitHelper;
        }

        /// <summary>
        /// Assigning the current value does nothing. Otherwise the old fill is detached but not
        /// disposed before the new one takes this span as its parent, and assigning null just
        /// clears the slot.
        /// </summary>
        public DockNode Fill
        {
            get { return _fill; }
            set
            {
                if (_fill != value)
                {
                    if (_fill != null)
                    {
                        _fill.DetachParent(this);
                        _fill = null;
                    }

                    if (value != null)
                    {
                        _fill = value;
                        _fill.AssignParent(this);
                    }
                }
            }
        }

        /// <summary>
        /// Children docked to the top edge. Index 0 sits highest, and each later one is placed just
        /// below the previous one, nearer the fill.
        /// </summary>
        readonly List<DockNode> _topDock = new List<DockNode>();

        public int TopCount
        {
            get { return _topDock.Count; }
        }

        /// <summary>
        /// Returns the live list, so adding to it directly skips AssignParent; the methods below
        /// keep the parent link in step.
        /// </summary>
        public List<DockNode> TopDock
        {
            get { return _topDock; }
        }

        public DockNode GetTop(int index)
        {
            return _topDock[index];
        }

        /// <summary>
        /// Detaches without disposing, so the caller still owns the removed node.
        /// </summary>
        public void DetachTop(int index)
        {
            _topDock[index].DetachParent(this);
            _topDock.RemoveAt(index);
        }

        public void AddTop(DockNode child)
        {
            child.AssignParent(this);
            _topDock.Add(child);
        }

        public void InsertTop(int index, DockNode child)
        {
            child.AssignParent(this);
            _topDock.Insert(index, child);
        }

        /// <summary>
        /// Replaces the child in place so the new child keeps the old one's stacking position; the
        /// old child is detached, not disposed.
        /// </summary>
        public void SetTop(int index, DockNode child)
        {
            _topDock[index].DetachParent(this);
            child.AssignParent(this);
            _topDock[index] = child;
        }

        /// <summary>
        /// Children docked to the bottom edge. Index 0 sits lowest, and each later one is stacked
        /// above the previous one.
        /// </summary>
        readonly List<DockNode> _bottomDock = new List<DockNode>();

        public int BottomCount
        {
            get { return _bottomDock.Count; }
        }

        public List<DockNode> BottomDock
        {
            get { return _bottomDock; }
        }

        public DockNode GetBottom(int index)
        {
            return _bottomDock[index];
        }

        /// <summary>
        /// Detaches without disposing, so the caller still owns the removed node.
        /// </summary>
        public void DetachBottom(int index)
        {
            _bottomDock[index].DetachParent(this);
            _bottomDock.RemoveAt(index);
        }

        public void AddBottom(DockNode child)
        {
            child.AssignParent(this);
            _bottomDock.Add(child);
        }

        public void InsertBottom(int index, DockNode child)
        {
            child.AssignParent(this);
            _bottomDock.Insert(index, child);
        }

        public void SetBottom(int index, DockNode child)
        {
            _bottomDock[index].DetachParent(this);
            child.AssignParent(this);
            _bottomDock[index] = child;
        }

        /// <summary>
        /// optimizedAway true is used after OptimizeDockLayout has already moved every child
        /// elsewhere, so it only asserts the span is empty. False tears down the whole subtree,
        /// detaching and disposing each child. Splitters are destroyed in both cases.
        /// </summary>
        public override void Dispose(bool optimizedAway)
        {
            // Disposing the same span twice fails this assertion.
            Assert.That(!HasDisposed);

            if (optimizedAway)
            {
                Assert.That(_topDock.Count == 0);
                Assert.That(_bottomDock.Count == 0);
                Assert.That(_fill == null);
            }
            else
            {
                foreach (var child in _topDock)
                {
                    child.DetachParent(this);
                    child.Dispose(false);
                }
                _topDock.Clear();

                foreach (var child in _bottomDock)
                {
                    child.DetachParent(this);
                    child.Dispose(false);
                }
                _bottomDock.Clear();

                if (_fill != null)
                {
                    _fill.DetachParent(this);
                    _fill.Dispose(false);
                    _fill = null;
                }
            }

            DestroySplitters();
            base.Dispose(optimizedAway);
        }

        /// <summary>
        /// The gap reserved after a docked child is the height of the splitter's first child
        /// RectTransform; SplitterClickSize only sizes the splitter's own rect.
        /// </summary>
        float GetTopSplitterHeight(int index)
        {
            return _topSplitters[index].RectTransform.GetChild(0).GetComp<RectTransform>().rect.height;
        }

        float GetBottomSplitterHeight(int index)
        {
            return _bottomSplitters[index].RectTransform.GetChild(0).GetComp<RectTransform>().rect.height;
        }

        public override void PerformDockLayout()
        {
            // Must run first, because the loops below index _topSplitters and _bottomSplitters in
            // step with the dock lists.
            InitializeSplitters();

            // layoutPos walks down from the top edge and layoutTop walks up from the bottom edge,
            // both as offsets from DockBounds.y; the fill gets the band between them.
            float layoutPos = DockBounds.height;
            float layoutTop = 0;

            for (int i = 0; i < _topDock.Count; i++)
            {
                var child = _topDock[i];

                float height = child.DockBounds.height;
                // Each top child keeps its stored height, clamped to at least 30 and at most the
                // remaining space minus 30. For example, with 400 left and a stored height of 500
                // it gets 370, leaving layoutPos at 30.
                height = Mathf.Max(30, Mathf.Min(height, layoutPos - 30));

                layoutPos -= height;
                child.DockBounds.Set(DockBounds.x, DockBounds.y + layoutPos, DockBounds.width, height);
                child.PerformDockLayout();

                var splitter = _topSplitters[i];
                var splH = GetTopSplitterHeight(i);

                // Centres the splitter on the gap below the child; the next line then reserves
                // that gap by moving layoutPos down by splH.
                var pos = new Vector2(DockBounds.x, DockBounds.y + layoutPos - 0.5f*splH);
                layoutPos -= splH;

                var sz = new Vector2(DockBounds.width, _splitHelper.SplitterClickSize);
                _splitHelper.LayoutVerticalSplitter(splitter, pos, sz);
            }

            for (int i = 0; i < _bottomDock.Count; i++)
            {
                var child = _bottomDock[i];

                float height = child.DockBounds.height;
                // Bottom children are clamped to at least 30 and at most the full height, less
                // layoutTop, less 30.
                height = Mathf.Max(30, Mathf.Min(height, DockBounds.height - layoutTop - 30));

                child.DockBounds.Set(DockBounds.x, DockBounds.y + layoutTop, DockBounds.width, height);
                child.PerformDockLayout();

                layoutTop += height;

                var splitter = _bottomSplitters[i];
                var splH = GetBottomSplitterHeight(i);

                // Centred on the gap above the child, which the next line reserves.
                var pos = new Vector2(DockBounds.x, DockBounds.y + layoutTop + 0.5f*splH);
                layoutTop += splH;

                var sz = new Vector2(DockBounds.width, _splitHelper.SplitterClickSize);
                _splitHelper.LayoutVerticalSplitter(splitter, pos, sz);
            }

            if (_fill != null)
            {
                // The fill spans from the top of the bottom stack to the bottom of the top stack.
                _fill.DockBounds.Set(DockBounds.x, DockBounds.y + layoutTop, DockBounds.width, layoutPos - layoutTop);
                _fill.PerformDockLayout();
            }

            // Moving splitters to the end of the sibling order under DockRoot.LayoutTransform
            // makes Unity UI draw them after earlier siblings, so they stay above the panels.
            for (int i = 0; i < _topSplitters.Count; i++)
            {
                _topSplitters[i].RectTransform.SetAsLastSibling();
            }

            for (int i = 0; i < _bottomSplitters.Count; i++)
            {
                _bottomSplitters[i].RectTransform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Looks in the fill, then the top list, then the bottom list; a node that is none of these
        /// raises an assertion exception.
        /// </summary>
        public override void DetachChild(DockNode child)
        {
            if (_fill == child)
            {
                Fill = null;
                return;
            }

            int index = _topDock.IndexOf(child);
            if (index >= 0)
            {
                DetachTop(index);
                return;
            }

            index = _bottomDock.IndexOf(child);
            if (index >= 0)
            {
                DetachBottom(index);
                return;
            }

            throw Assert.CreateException();
        }

        /// <summary>
        /// Swaps oldChild for newChild in the same slot, so the replacement inherits its position
        /// in the stack; if oldChild isn't a child, it throws.
        /// </summary>
        public override void ReplaceChild(DockNode oldChild, DockNode newChild)
        {
            if (_fill == oldChild)
            {
                Fill = newChild;
                return;
            }

            int index = _topDock.IndexOf(oldChild);
            if (index >= 0)
            {
                SetTop(index, newChild);
                return;
            }

            index = _bottomDock.IndexOf(oldChild);
            if (index >= 0)
            {
                SetBottom(index, newChild);
                return;
            }

            throw Assert.CreateException();
        }

        /// <summary>
        /// Returns the deepest node under pos by recursing into the first child whose bounds
        /// contain it, checking top, then bottom, then fill. The first hit decides: if that child's
        /// search returns null, the other children aren't tried, and a point inside a splitter gap
        /// gives null.
        /// </summary>
        public override DockNode FindNode(Vector2 pos)
        {
            for (int i = 0; i < _topDock.Count; i++)
            {
                if (_topDock[i].DockBounds.Contains(pos))
                {
                    return _topDock[i].FindNode(pos);
                }
            }

            for (int i = 0; i < _bottomDock.Count; i++)
            {
                if (_bottomDock[i].DockBounds.Contains(pos))
                {
                    return _bottomDock[i].FindNode(pos);
                }
            }

            if (_fill != null && _fill.DockBounds.Contains(pos))
            {
                return _fill.FindNode(pos);
            }

            return null;
        }

        /// <summary>
        /// Depth-first search in top, bottom, fill order; the first non-null match wins.
        /// </summary>
        public override DockNode FindNode(IWindow window)
        {
            for (int i = 0; i < _topDock.Count; i++)
            {
                var node = _topDock[i].FindNode(window);
                if (node != null)
                {
                    return node;
                }
            }

            for (int i = 0; i < _bottomDock.Count; i++)
            {
                var node = _bottomDock[i].FindNode(window);
                if (node != null)
                {
                    return node;
                }
            }

            if (_fill != null)
            {
                var node = _fill.FindNode(window);
                if (node != null)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order: this span first, then its top, bottom and fill subtrees.
        /// </summary>
        public override void FlattenNodes(List<DockNode> allNodes)
        {
            allNodes.Add(this);
            for (int i = 0; i < _topDock.Count; i++)
            {
                _topDock[i].FlattenNodes(allNodes);
            }

            for (int i = 0; i < _bottomDock.Count; i++)
            {
                _bottomDock[i].FlattenNodes(allNodes);
            }

            if (_fill != null)
            {
                _fill.FlattenNodes(allNodes);
            }
        }

        /// <summary>
        /// Each call makes at most one change, here or in a descendant, and returns true when it
        /// did, so a caller can repeat it until it returns false. Descendants are optimized before
        /// this span inspects them.
        /// </summary>
        public override bool OptimizeDockLayout()
        {
            int childCount;

            if (_fill != null)
            {
                if (_fill.OptimizeDockLayout())
                {
                    return true;
                }

                // A fill that is itself a span is merged: its fill becomes this span's fill, and
                // its top and bottom children move to the inner ends of this span's lists.
                var dockVerticalSpan = _fill as DockVerticalSpan;

                if (dockVerticalSpan != null)
                {
                    var fill = dockVerticalSpan.Fill;
                    dockVerticalSpan.Fill = null;
                    Fill = fill;

                    // Inserting in reverse at a fixed index keeps the nested order. For example,
                    // own tops [A] plus nested tops [B, C] inserts C at 1, then B at 1, ending as
                    // [A, B, C].
                    int insertIndex1 = _topDock.Count;
                    for (int j = dockVerticalSpan.TopCount - 1; j >= 0; j--)
                    {
                        var child = dockVerticalSpan.GetTop(j);
                        dockVerticalSpan.DetachTop(j);
                        InsertTop(insertIndex1, child);
                    }

                    int insertIndex2 = _bottomDock.Count;
                    for (int j = dockVerticalSpan.BottomCount - 1; j >= 0; j--)
                    {
                        var child = dockVerticalSpan.GetBottom(j);
                        dockVerticalSpan.DetachBottom(j);
                        InsertBottom(insertIndex2, child);
                    }

                    // The nested span is now empty, which Dispose(true) asserts.
                    dockVerticalSpan.Dispose(true);
                    return true;
                }
            }

            // Walks from the innermost top child outward.
            for (int i = _topDock.Count - 1; i >= 0; i--)
            {
                var child = _topDock[i];

                if (child.OptimizeDockLayout())
                {
                    return true;
                }

                // A top child that is a DockVerticalFlow is replaced by the flow's children,
                // inserted at i in the flow's own order.
                var childFlow = child as DockVerticalFlow;

                if (childFlow != null)
                {
                    DetachTop(i);

                    for (int j = childFlow.ChildCount - 1; j >= 0; j--)
                    {
                        var grandChild = childFlow.GetChild(j);
                        childFlow.DetachChild(j);
                        InsertTop(i, grandChild);
                    }

                    childFlow.Dispose(true);
                    return true;
                }

                // A nested span in the top list is unrolled into the list at i. Its tops go in
                // order, then its fill, then its bottoms reversed, because i advances after each
                // insert. For example, tops [T1, T2], fill F and bottoms [B1, B2] become T1, T2,
                // F, B2, B1 going down.
                var childSpan = child as DockVerticalSpan;

                if (childSpan != null)
                {
                    DetachTop(i);

                    int insertIndex = i;

                    for (int j = childSpan.TopCount - 1; j >= 0; j--)
                    {
                        var grandChild = childSpan.GetTop(j);
                        childSpan.DetachTop(j);
                        InsertTop(insertIndex, grandChild);
                        i++;
                    }

                    if (childSpan.Fill != null)
                    {
                        var fill = childSpan.Fill;
                        childSpan.Fill = null;
                        InsertTop(i, fill);
                        i++;
                    }

                    for (int j = childSpan.BottomCount - 1; j >= 0; j--)
                    {
                        var grandChild = childSpan.GetBottom(j);
                        childSpan.DetachBottom(j);
                        InsertTop(i, grandChild);
                        i++;
                    }

                    childSpan.Dispose(true);
                    return true;
                }
            }

            // Same pass for the bottom list, walking from the innermost bottom child outward.
            for (int i = _bottomDock.Count - 1; i >= 0; i--)
            {
                var child = _bottomDock[i];

                if (child.OptimizeDockLayout())
                {
                    return true;
                }

                // Here i advances after each insert, so flow children [X, Y, Z] land as Z, Y, X
                // from index i upward in the bottom list.
                var childFlow = child as DockVerticalFlow;

                if (childFlow != null)
                {
                    DetachBottom(i);

                    for (int j = childFlow.ChildCount - 1; j >= 0; j--)
                    {
                        var grandChild = childFlow.GetChild(j);
                        childFlow.DetachChild(j);
                        InsertBottom(i, grandChild);
                        i++;
                    }

                    childFlow.Dispose(true);
                    return true;
                }

                // The nested span's bottoms keep their order, then its fill follows, then its tops
                // reversed. For example, bottoms [B1, B2], fill F and tops [T1, T2] become B1, B2,
                // F, T2, T1 going up.
                var childSpan = child as DockVerticalSpan;

                if (childSpan != null)
                {
                    DetachBottom(i);

                    int insertIndex = i;

                    for (int j = childSpan.BottomCount - 1; j >= 0; j--)
                    {
                        var grandChild = childSpan.GetBottom(j);
                        childSpan.DetachBottom(j);
                        InsertBottom(insertIndex, grandChild);
                        i++;
                    }

                    if (childSpan.Fill != null)
                    {
                        var fill = childSpan.Fill;
                        childSpan.Fill = null;
                        InsertBottom(i, fill);
                        i++;
                    }

                    for (int j = childSpan.TopCount - 1; j >= 0; j--)
                    {
                        var grandChild = childSpan.GetTop(j);
                        childSpan.DetachTop(j);
                        InsertBottom(i, grandChild);
                        i++;
                    }

                    childSpan.Dispose(true);
                    return true;
                }
            }

            // No child was flattened, so the decision now concerns this span itself.
            childCount = _topDock.Count + _bottomDock.Count;

            // Without a fill this branch always returns true: an empty span removes itself, a
            // single child takes its place in the parent, and otherwise one child is promoted to
            // fill.
            if (_fill == null)
            {
                if (childCount == 0)
                {
                    // The span is empty, so after it leaves its parent the emptiness checks in
                    // Dispose(true) pass.
                    DockParent.DetachChild(this);
                    Dispose(true);
                }
                else if (childCount == 1 && _topDock.Count == 1)
                {
                    var child = _topDock[0];
                    // Detached first so Dispose(true) finds the lists empty and the child is free
                    // to take the parent that ReplaceChild assigns.
                    DetachTop(0);

                    DockParent.ReplaceChild(this, child);
                    Dispose(true);
                }
                else if (childCount == 1 && _bottomDock.Count == 1)
                {
                    var child = _bottomDock[0];
                    DetachBottom(0);

                    DockParent.ReplaceChild(this, child);
                    Dispose(true);
                }
                else
                {
                    // Promotes the innermost child of the longer list, the one next to where the
                    // fill goes; ties go to the bottom list. For example, two tops and two bottoms
                    // promote the last bottom.
                    if (_bottomDock.Count >= _topDock.Count)
                    {
                        var child = _bottomDock[_bottomDock.Count - 1];
                        DetachBottom(_bottomDock.Count - 1);
                        Fill = child;
                    }
                    else
                    {
                        var child = _topDock[_topDock.Count - 1];
                        DetachTop(_topDock.Count - 1);
                        Fill = child;
                    }
                }

                return true;
            }
            else if (childCount == 0)
            {
                var fill = _fill;
                Fill = null;

                DockParent.ReplaceChild(this, fill);
                Dispose(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// One splitter per docked child, matched by index; InitializeSplitters creates and trims
        /// them.
        /// </summary>
        readonly List<MgMonoControl> _topSplitters = new List<MgMonoControl>();
        readonly List<MgMonoControl> _bottomSplitters = new List<MgMonoControl>();
        /// <summary>
        /// Drag state shared by all splitters of this span: the canvas position of the last applied
        /// drag step, and the flags that choose the cursor.
        /// </summary>
        Vector2 _dragLastRaycastCanvasPos;
        bool _isMouseOverSplitter, _isDraggingSplitter;

        /// <summary>
        /// Grows or shrinks each splitter list to its dock list's count, keeping existing splitters
        /// from the front and destroying surplus ones from the end.
        /// </summary>
        void InitializeSplitters()
        {
            while (_topSplitters.Count < _topDock.Count)
            {
                var splitter = _splitterFactory.Create("SpanTopSplitter_Panel");

                // AddTo ties each subscription to the splitter's lifetime, so destroying the
                // splitter ends them. Each lambda captures its splitter so the handler can look up
                // its index.
                splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
                splitter.DragSourceTickStream.Subscribe(x => OnTopSplitterDragTick(x, splitter)).AddTo(splitter);

                splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
                splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
                splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

                splitter.transform.SetParent(DockRoot.LayoutTransform, false);
                _topSplitters.Add(splitter);
            }

            while (_topSplitters.Count > _topDock.Count)
            {
                var splitter = _topSplitters[_topSplitters.Count - 1];
                _topSplitters.RemoveAt(_topSplitters.Count - 1);
                GameObject.Destroy(splitter.gameObject);
            }

            while (_bottomSplitters.Count < _bottomDock.Count)
            {
                var splitter = _splitterFactory.Create("SpanBottomSplitter_Panel");

                splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
                splitter.DragSourceTickStream.Subscribe(x => OnBottomSplitterDragTick(x, splitter)).AddTo(splitter);

                splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
                splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
                splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

                splitter.transform.SetParent(DockRoot.LayoutTransform, false);
                _bottomSplitters.Add(splitter);
            }

            while (_bottomSplitters.Count > _bottomDock.Count)
            {
                var splitter = _bottomSplitters[_bottomSplitters.Count - 1];
                _bottomSplitters.RemoveAt(_bottomSplitters.Count - 1);
                GameObject.Destroy(splitter.gameObject);
            }
        }

        /// <summary>
        /// Marks the enter event as used and switches to the split cursor.
        /// </summary>
        void OnSplitterMouseEnter(MgMouseEnterArgs args, MgGraphic splitter)
        {
            args.Use();
            _isMouseOverSplitter = true;
            UpdateCursor();
        }

        /// <summary>
        /// Shows the split cursor while over a splitter or while a drag is active, so leaving the
        /// splitter in mid-drag keeps that cursor.
        /// </summary>
        void UpdateCursor()
        {
            if (_isMouseOverSplitter || _isDraggingSplitter)
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.HorzSplit;
            }
            else
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.Arrow;
            }
        }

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

        /// <summary>
        /// Records the press position as the reference for the first drag tick and marks the drag
        /// active.
        /// </summary>
        void OnSplitterMouseDown(MgMouseDownArgs args, MgGraphic splitter)
        {
            args.UseForDrag(null, MgDragAcceptMethods.Automatic);
            _dragLastRaycastCanvasPos = args.GetMouseCanvasPosition(splitter.MgCanvas);
            _isDraggingSplitter = true;
            UpdateCursor();
        }

        /// <summary>
        /// Moving up by dy shrinks this top child by dy. Only the child's stored height changes;
        /// the fill takes up the difference on the next layout pass.
        /// </summary>
        void OnTopSplitterDragTick(MgDragTickArgs args, MgGraphic splitter)
        {
            UpdateCursor();

            var currentCanvasPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

            // With no canvas position this tick, the step is skipped and the reference point stays
            // put.
            if (currentCanvasPos == null)
            {
                return;
            }

            int index = _topSplitters.IndexOf(splitter);

            float dy = currentCanvasPos.Value.y - _dragLastRaycastCanvasPos.y;

            var childRect = _topDock[index].DockBounds;
            childRect.height -= dy;

            var fillRect = _fill.DockBounds;
            fillRect.height += dy;

            // Applies only if both the child and the fill would stay above 50. For example, child
            // 200, fill 120 and dy +10 give 190 and 130, so the step applies. A rejected step
            // leaves the reference point unchanged, so later ticks measure from the last applied
            // position.
            if (childRect.height > 50 && fillRect.height > 50)
            {
                _dragLastRaycastCanvasPos = currentCanvasPos.Value;

                _topDock[index].DockBounds.height -= dy;

                _windowManager.InvalidateLayout();
            }
        }

        /// <summary>
        /// Mirror of the top handler: moving up grows the bottom child and shrinks the fill, under
        /// the same 50 limit.
        /// </summary>
        void OnBottomSplitterDragTick(MgDragTickArgs args, MgGraphic splitter)
        {
            UpdateCursor();

            var currentCanvasPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

            if (currentCanvasPos == null)
            {
                return;
            }

            int index = _bottomSplitters.IndexOf(splitter);

            float dy = currentCanvasPos.Value.y - _dragLastRaycastCanvasPos.y;

            var childRect = _bottomDock[index].DockBounds;
            childRect.height += dy;

            var fillRect = _fill.DockBounds;
            fillRect.height -= dy;

            if (childRect.height > 50 && fillRect.height > 50)
            {
                _dragLastRaycastCanvasPos = currentCanvasPos.Value;

                _bottomDock[index].DockBounds.height += dy;

                _windowManager.InvalidateLayout();
            }
        }

        /// <summary>
        /// Destroys every splitter, removing from the end; Dispose calls it in both modes.
        /// </summary>
        void DestroySplitters()
        {
            while (_topSplitters.Count > 0)
            {
                var splitter = _topSplitters[_topSplitters.Count - 1];
                _topSplitters.RemoveAt(_topSplitters.Count - 1);
                GameObject.Destroy(splitter.gameObject);
            }

            while (_bottomSplitters.Count > 0)
            {
                var splitter = _bottomSplitters[_bottomSplitters.Count - 1];
                _bottomSplitters.RemoveAt(_bottomSplitters.Count - 1);
                GameObject.Destroy(splitter.gameObject);
            }
        }

        /// <summary>
        /// Zenject factory: Create builds a span whose constructor arguments come from the
        /// container.
        /// </summary>
        public class Factory : PlaceholderFactory<DockVerticalSpan>
        {
        }
    }
}
