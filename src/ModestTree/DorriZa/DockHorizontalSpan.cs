/*
 * Lays out a horizontal row of dock nodes: a stack of panels anchored to the left edge, a stack
 * anchored to the right edge, and an optional fill node that takes the width left between them.
 * Every insert, replace and removal goes through AssignParent/DetachParent, so each child's parent
 * link stays in step with the lists. PerformDockLayout first brings the splitter controls to one
 * per side child, then places children and splitters. Dragging a splitter changes the stored width
 * of its child and invalidates the window manager's layout. OptimizeDockLayout makes at most one
 * structural simplification per call and returns true when it made one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
	// fill panel is not locked, we can automatically remove it if it's empty
	// left anchored by default
	public class DockHorizontalSpan : DockNodeBase
	{
		readonly DockSplitterFactory _splitterFactory;

		/// <summary>
		/// Ordered from the left edge inward, so index 0 is the leftmost panel.
		/// </summary>
		readonly List<DockNode> _leftDock = new List<DockNode>();
		/// <summary>
		/// Ordered from the right edge inward, so index 0 is the rightmost panel; visual
		/// left-to-right order is therefore the reverse of list order.
		/// </summary>
		readonly List<DockNode> _rightDock = new List<DockNode>();
		DockNode _fill;

		/// <summary>
		/// Splitter i sits just inside child i of the same side, so splitter lists and dock lists
		/// must keep matching indices.
		/// </summary>
		readonly List<MgMonoControl> _leftSplitters = new List<MgMonoControl>();
		readonly List<MgMonoControl> _rightSplitters = new List<MgMonoControl>();

		readonly WindowManager _windowManager;

		readonly CursorManager _cursorManager;
		readonly DockSplitterHelper _splitHelper;
		/// <summary>
		/// Canvas position at the last accepted drag step; each tick's delta is measured from here.
		/// It only advances when a step is accepted, so a rejected movement keeps accumulating
		/// until the pointer comes back into range.
		/// </summary>
		Vector2 _dragLastRaycastCanvasPos;

		/// <summary>
		/// The cursor shows the resize shape while either this or _isDraggingSplitter is true.
		/// </summary>
		bool _isMouseOverSplitter;
		bool _isDraggingSplitter;

		public DockHorizontalSpan(DockRoot root, WindowManager windowManager, CursorManager cursorManager,
			DockSplitterFactory splitterFactory, DockSplitterHelper splitHelper)
			: base(root)
		{
			_splitterFactory = splitterFactory;
			_windowManager = windowManager;
			_cursorManager = cursorManager;
			_splitHelper = splitHelper;
		}

		public DockNode Fill
		{
			get {
				return _fill;
			}
			// Detaches the old fill before attaching the new one, and assigning the current fill
			// again does nothing.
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

		public int LeftCount
		{
			get {
				return _leftDock.Count;
			}
		}
		/// <summary>
		/// Returns the live list, not a copy; only the Add/Insert/Set/Detach methods below keep
		/// each child's parent link in step.
		/// </summary>
		public List<DockNode> LeftDock
		{
			get
			{
				return _leftDock;
			}
		}
		public DockNode GetLeft(int index)
		{
			return _leftDock[index];
		}
		public void DetachLeft(int index)
		{
			_leftDock[index].DetachParent(this);
			_leftDock.RemoveAt(index);
		}
		public void AddLeft(DockNode child)
		{
			child.AssignParent(this);
			_leftDock.Add(child);
		}
		public void InsertLeft(int index, DockNode child)
		{
			child.AssignParent(this);
			_leftDock.Insert(index, child);
		}
		/// <summary>
		/// The replaced node is only detached, not disposed; the caller still owns it.
		/// </summary>
		public void SetLeft(int index, DockNode child)
		{
			_leftDock[index].DetachParent(this);
			child.AssignParent(this);
			_leftDock[index] = child;
		}

		public int RightCount
		{
			get {
				return _rightDock.Count;
			}
		}
		public List<DockNode> RightDock
		{
			get
			{
				return _rightDock;
			}
		}
		public DockNode GetRight(int index)
		{
			return _rightDock[index];
		}
		public void DetachRight(int index)
		{
			_rightDock[index].DetachParent(this);
			_rightDock.RemoveAt(index);
		}
		public void AddRight(DockNode child)
		{
			child.AssignParent(this);
			_rightDock.Add(child);
		}
		public void InsertRight(int index, DockNode child)
		{
			child.AssignParent(this);
			_rightDock.Insert(index, child);
		}
		public void SetRight(int index, DockNode child)
		{
			_rightDock[index].DetachParent(this);
			child.AssignParent(this);
			_rightDock[index] = child;
		}

		/// <summary>
		/// With optimizedAway true, the children must already have been moved elsewhere, which the
		/// asserts check. Otherwise each child is detached and disposed recursively. The base call
		/// asserts that this node has no parent, so callers detach it from its parent first.
		/// </summary>
		public override void Dispose(bool optimizedAway)
		{
			Assert.That(!HasDisposed);

			if (optimizedAway)
			{
				// Should have been optimized away
				Assert.That(_leftDock.Count == 0);
				Assert.That(_rightDock.Count == 0);
				Assert.That(_fill == null);
			}
			else
			{
				foreach (var node in _leftDock)
				{
					node.DetachParent(this);
					node.Dispose (false);
				}
				_leftDock.Clear();

				foreach (var node in _rightDock)
				{
					node.DetachParent(this);
					node.Dispose (false);
				}
				_rightDock.Clear();

				if (_fill != null)
				{
					_fill.DetachParent(this);
					_fill.Dispose (false);
					_fill = null;
				}
			}

			DestroySplitters();

			base.Dispose(optimizedAway);
		}

		/// <summary>
		/// Uses the visual width of the splitter's first child for spacing, which can differ from
		/// SplitterClickSize, the size used for its layout rectangle.
		/// </summary>
		float GetLeftSplitterWidth(int index)
		{
			return _leftSplitters[index].RectTransform.GetChild(0).GetComp<RectTransform>().rect.width;
		}

		float GetRightSplitterWidth(int index)
		{
			return _rightSplitters[index].RectTransform.GetChild(0).GetComp<RectTransform>().rect.width;
		}

		/// <summary>
		/// Example: span x 0, width 400; one left child of width 100 with a splitter 4 wide; one
		/// right child of width 50 with a splitter 4 wide. The left child goes at 0, its splitter
		/// is centred at 102, and xLeft becomes 104. The right child goes at 350, its splitter is
		/// centred at 348, and xRight becomes 346. The fill gets x 104 and width 242.
		/// </summary>
		public override void PerformDockLayout ()
		{
			InitializeSplitters();

			float xLeft = 0;
			float xRight = 0;

			for (int i = 0; i < _leftDock.Count; i++)
			{
				var node = _leftDock [i];
				var width = node.DockBounds.width;
				// Keeps each left child at least 30 wide while leaving 30 of the span's remaining
				// width. The Max is applied last, so 30 wins when less than 60 remains.
				width = Mathf.Max(30, Mathf.Min(width, DockBounds.width - xLeft - 30));
				node.DockBounds.Set(DockBounds.x + xLeft, DockBounds.y, width, DockBounds.height);
				node.PerformDockLayout();
				xLeft += width;

				var splitter = _leftSplitters [i];
				var splitterPos = new Vector2(DockBounds.x + xLeft + .5f * GetLeftSplitterWidth(i), DockBounds.y);
				xLeft += GetLeftSplitterWidth(i);
				var splitterSize = new Vector2(_splitHelper.SplitterClickSize, DockBounds.height);
				_splitHelper.LayoutHorizontalSplitter(splitter, splitterPos, splitterSize);
			}

			// Like xLeft, this is an offset from DockBounds.x. Right children are placed by
			// walking inward from the right edge.
			xRight = DockBounds.width;

			for (int i = 0; i < _rightDock.Count; i++)
			{
				var node = _rightDock [i];
				var width = node.DockBounds.width;
				// Keeps at least 30 to the left of the right child, measured from the current
				// inner right edge.
				width = Mathf.Max(30, Mathf.Min(width, xRight - 30));
				xRight -= width;
				node.DockBounds.Set(DockBounds.x + xRight, DockBounds.y, width, DockBounds.height);
				node.PerformDockLayout();

				var splitter = _rightSplitters [i];
				var splitterPos = new Vector2(DockBounds.x + xRight - .5f * GetRightSplitterWidth(i), DockBounds.y);
				xRight -= GetRightSplitterWidth(i);
				var splitterSize = new Vector2(_splitHelper.SplitterClickSize, DockBounds.height);
				_splitHelper.LayoutHorizontalSplitter(splitter, splitterPos, splitterSize);
			}

			if (_fill != null)
			{
				_fill.DockBounds.Set(DockBounds.x + xLeft, DockBounds.y, xRight - xLeft, DockBounds.height);
				_fill.PerformDockLayout();
			}

			// Ensure splitters appear after all other controls
			for (int i = 0; i < _rightSplitters.Count; i++)
			{
				_rightSplitters[i].RectTransform.SetAsLastSibling();
			}

			for (int i = 0; i < _leftSplitters.Count; i++)
			{
				_leftSplitters[i].RectTransform.SetAsLastSibling();
			}
		}

		/// <summary>
		/// Searches the fill first, then the left list, then the right list. The child is detached
		/// but not disposed, and a node that isn't a direct child throws.
		/// </summary>
		public override void DetachChild(DockNode child)
		{
			if (_fill == child)
			{
				Fill = null;
				return;
			}

			var index = _leftDock.IndexOf(child);
			if (index >= 0)
			{
				DetachLeft(index);
				return;
			}

			index = _rightDock.IndexOf(child);
			if (index >= 0)
			{
				DetachRight(index);
				return;
			}

			throw Assert.CreateException();
		}

		/// <summary>
		/// Uses the same search order as DetachChild. The new child goes into the old one's slot,
		/// so its index and stored width position are kept.
		/// </summary>
		public override void ReplaceChild(DockNode oldChild, DockNode newChild)
		{
			if (_fill == oldChild)
			{
				Fill = newChild;
				return;
			}

			var index = _leftDock.IndexOf(oldChild);
			if (index >= 0)
			{
				SetLeft(index, newChild);
				return;
			}

			index = _rightDock.IndexOf(oldChild);
			if (index >= 0)
			{
				SetRight(index, newChild);
				return;
			}

			throw Assert.CreateException();
		}

		/// <summary>
		/// Hit-tests against the DockBounds from the last layout, checking left children, then
		/// right children, then the fill. The first container hit is asked to refine the result,
		/// and null comes back when nothing contains pos.
		/// </summary>
		public override DockNode FindNode(Vector2 pos)
		{
			for (int i = 0; i < _leftDock.Count; i++)
			{
				if (_leftDock[i].DockBounds.Contains(pos))
				{
					return _leftDock[i].FindNode(pos);
				}
			}

			for (int i = 0; i < _rightDock.Count; i++)
			{
				if (_rightDock[i].DockBounds.Contains(pos))
				{
					return _rightDock[i].FindNode(pos);
				}
			}

			if (_fill != null
				&& _fill.DockBounds.Contains(pos))
			{
				return _fill.FindNode(pos);
			}

			return null;
		}

		/// <summary>
		/// Depth-first search in left, right, fill order; the first descendant that reports the
		/// window wins.
		/// </summary>
		public override DockNode FindNode(IWindow window)
		{
			for (int i = 0; i < _leftDock.Count; i++)
			{
				var dockItem = _leftDock[i].FindNode(window);
				if (dockItem != null)
				{
					return dockItem;
				}
			}

			for (int i = 0; i < _rightDock.Count; i++)
			{
				var dockItem = _rightDock[i].FindNode(window);
				if (dockItem != null)
				{
					return dockItem;
				}
			}

			if (_fill != null)
			{
				var dockItem = _fill.FindNode(window);
				if (dockItem != null)
				{
					return dockItem;
				}
			}

			return null;
		}

		/// <summary>
		/// Pre-order: this node, then left children, right children and the fill.
		/// </summary>
		public override void FlattenNodes(List<DockNode> allNodes)
		{
			allNodes.Add(this);

			for (int i = 0; i < _leftDock.Count; i++)
			{
				_leftDock[i].FlattenNodes(allNodes);
			}

			for (int i = 0; i < _rightDock.Count; i++)
			{
				_rightDock[i].FlattenNodes(allNodes);
			}

			if (_fill != null)
			{
				_fill.FlattenNodes(allNodes);
			}
		}

		/// <summary>
		/// Steps run in a fixed priority order: the fill's own optimization, merging a fill that is
		/// itself a span, then left children from the innermost outward, then right children, then
		/// collapsing this span. Each step returns at its first change.
		/// </summary>
		public override bool OptimizeDockLayout()
		{
			if (_fill != null)
			{
				if (_fill.OptimizeDockLayout())
				{
					return true;
				}

				// Merge any children horizontal spans into this one
				var fillSpan = _fill as DockHorizontalSpan;
				if (fillSpan != null)
				{
					// The nested span's fill is cleared there before being assigned here, because
					// AssignParent requires a parentless node. Assigning Fill also detaches
					// fillSpan from this span, which its later Dispose(true) requires.
					var fillNode = fillSpan.Fill;
					fillSpan.Fill = null;
					Fill = fillNode;

					// Its left children are appended inward of ours with their order kept.
					// Example: ours [A], theirs [B, C]: C is inserted at 1 to give [A, C], then B
					// at 1 to give [A, B, C]. The right side works the same way.
					var insertIndex = _leftDock.Count;
					for (int i = fillSpan.LeftCount - 1; i >= 0; i--)
					{
						var node = fillSpan.GetLeft(i);
						fillSpan.DetachLeft(i);
						InsertLeft(insertIndex, node);
					}

					insertIndex = _rightDock.Count;
					for (int i = fillSpan.RightCount - 1; i >= 0; i--)
					{
						var node = fillSpan.GetRight(i);
						fillSpan.DetachRight(i);
						InsertRight(insertIndex, node);
					}

					fillSpan.Dispose(true);
					return true;
				}
			}

			for (int i = _leftDock.Count - 1; i >= 0; i--)
			{
				var node = _leftDock[i];

				if (node.OptimizeDockLayout())
				{
					return true;
				}

				// A horizontal flow is replaced in place by its children, inserted at its index in
				// reverse. Example: flow [X, Y] at index i: Y is inserted at i, then X at i,
				// giving [X, Y].
				var horFlow = node as DockHorizontalFlow;
				if (horFlow != null)
				{
					DetachLeft(i);

					/* Explode into seperate leaves */
					for (int j = horFlow.ChildCount - 1; j >= 0; j--)
					{
						var childNode = horFlow.GetChild(j);
						horFlow.DetachChild(j);
						InsertLeft(i, childNode);
					}

					horFlow.Dispose(true);
					return true;
				}

				// A nested span child is flattened into this left list in its own visual order.
				// Example: left [L0, L1], fill F, right [R0, R1] becomes L0, L1, F, R1, R0 from
				// index i; the right list is reversed because it is stored edge-inward.
				var verFlow = node as DockHorizontalSpan;
				if (verFlow != null)
				{
					DetachLeft(i);

					var insertIndex = i;

					// Put direct children into this space
					for (int j = verFlow.LeftCount - 1; j >= 0; j--)
					{
						var childNode = verFlow.GetLeft(j);
						verFlow.DetachLeft(j);
						InsertLeft(insertIndex, childNode);
						i++;
					}

					// Put fill panel as well
					if (verFlow.Fill != null)
					{
						var childNode = verFlow.Fill;
						verFlow.Fill = null;

						InsertLeft(i, childNode);
						i++;
					}

					for (int j = verFlow.RightCount - 1; j >= 0; j--)
					{
						var childNode = verFlow.GetRight(j);
						verFlow.DetachRight(j);
						InsertLeft(i, childNode);
						i++;
					}

					verFlow.Dispose(true);
					return true;
				}
			}

			for (int i = _rightDock.Count - 1; i >= 0; i--)
			{
				var node = _rightDock[i];

				if (node.OptimizeDockLayout())
				{
					return true;
				}

				// On the right side i advances after each insert, so flow [X, Y] is stored as Y
				// then X. Since the right list runs edge-inward, they still read X, Y from left to
				// right.
				var horFlow = node as DockHorizontalFlow;
				if (horFlow != null)
				{
					DetachRight(i);

					/* Explode into seperate leaves */
					for (int j = horFlow.ChildCount - 1; j >= 0; j--)
					{
						var childNode = horFlow.GetChild(j);
						horFlow.DetachChild(j);
						InsertRight(i, childNode);
						++i;
					}

					horFlow.Dispose(true);
					return true;
				}

				// Mirror of the left case. Right [R0, R1], fill F, left [L0, L1] are stored as R0,
				// R1, F, L1, L0 from the edge inward, which keeps the nested span's visual order.
				var verFlow = node as DockHorizontalSpan;
				if (verFlow != null)
				{
					DetachRight(i);

					var insertIndex = i;

					// Put direct children into this space
					for (int j = verFlow.RightCount - 1; j >= 0; j--)
					{
						var childNode = verFlow.GetRight(j);
						verFlow.DetachRight(j);
						InsertRight(insertIndex, childNode);
						i++;
					}

					// Put fill panel as well
					if (verFlow.Fill != null)
					{
						var childNode = verFlow.Fill;
						verFlow.Fill = null;

						InsertRight(i, childNode);
						i++;
					}

					for (int j = verFlow.LeftCount - 1; j >= 0; j--)
					{
						var childNode = verFlow.GetLeft(j);
						verFlow.DetachLeft(j);
						InsertRight(i, childNode);
						i++;
					}

					verFlow.Dispose(true);
					return true;
				}
			}

			// Collapsing reaches DockParent, so these branches require the span to have a parent.
			// An empty span removes itself, and a single side child replaces this span in its
			// parent.
			var numChildren = _leftDock.Count + _rightDock.Count;

			if (_fill == null)
			{
				if (numChildren == 0)
				{
					DockParent.DetachChild(this);
					Dispose(true);
				}
				else if (numChildren == 1 && _leftDock.Count == 1)
				{
					var node = _leftDock[0];
					DetachLeft(0);

					DockParent.ReplaceChild(this, node);
					Dispose(true);
				}
				else if (numChildren == 1 && _rightDock.Count == 1)
				{
					var node = _rightDock[0];
					DetachRight(0);

					DockParent.ReplaceChild(this, node);
					Dispose(true);
				}
				// If there is at least one child to the right, make the last child to the right the fill
				else if (_rightDock.Count >= _leftDock.Count)
				{
					// Reached only with two or more side children. Ties go to the right, so one
					// left and one right child make the innermost right node the fill.
					var node = _rightDock[_rightDock.Count - 1];
					DetachRight(_rightDock.Count - 1);
					Fill = node;
				}
				// Otherwise make the last child to the left the fill
				else
				{
					var node = _leftDock[_leftDock.Count - 1];
					DetachLeft(_leftDock.Count - 1);
					Fill = node;
				}
				return true;
			}

			// A fill with no side panels takes this span's place in the parent.
			if (numChildren == 0)
			{
				var node = _fill;
				Fill = null;

				DockParent.ReplaceChild(this, node);
				Dispose(true);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Grows or shrinks each splitter list to match its dock list, removing from the end so
		/// existing splitters keep their indices. The handler subscriptions are tied to the
		/// splitter's GameObject through AddTo, so destroying it ends them. Splitters are parented
		/// to the root's layout transform rather than to any node.
		/// </summary>
		void InitializeSplitters()
		{
			// Add any splitters if necessary
			while (_leftSplitters.Count < _leftDock.Count)
			{
				var splitter = _splitterFactory.Create(
					"SpanLeftSplitter_Panel");

				splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
				splitter.DragSourceTickStream.Subscribe(x => OnLeftSplitterDragTick(x, splitter)).AddTo(splitter);
				splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
				splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
				splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

				splitter.transform.SetParent(DockRoot.LayoutTransform, false);
				_leftSplitters.Add(splitter);
			}

			while (_leftSplitters.Count > _leftDock.Count)
			{
				var item = _leftSplitters[_leftSplitters.Count - 1];
				_leftSplitters.RemoveAt(_leftSplitters.Count - 1);
				GameObject.Destroy(item.gameObject);
			}

			while (_rightSplitters.Count < _rightDock.Count)
			{
				var splitter = _splitterFactory.Create(
					"SpanRightSplitter_Panel");

				splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
				splitter.DragSourceTickStream.Subscribe(x => OnRightSplitterDragTick(x, splitter)).AddTo(splitter);
				splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
				splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
				splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

				splitter.transform.SetParent(DockRoot.LayoutTransform, false);
				_rightSplitters.Add(splitter);
			}

			while (_rightSplitters.Count > _rightDock.Count)
			{
				var item = _rightSplitters[_rightSplitters.Count - 1];
				_rightSplitters.RemoveAt(_rightSplitters.Count - 1);
				GameObject.Destroy(item.gameObject);
			}
		}

		void OnSplitterMouseEnter(
			MgMouseEnterArgs args, MgGraphic splitter)
		{
			args.Use();
			_isMouseOverSplitter = true;
			UpdateCursor();
		}

		/// <summary>
		/// Both flags feed this one decision, so each event handler updates its flag before calling
		/// it.
		/// </summary>
		void UpdateCursor()
		{
			if (_isMouseOverSplitter || _isDraggingSplitter)
			{
				_cursorManager.ActiveCursor = CursorManager.CursorTypes.ResizeLeftRight;
			}
			else
			{
				_cursorManager.ActiveCursor = CursorManager.CursorTypes.Arrow;
			}
		}

		void OnSplitterMouseExit(
			MgMouseExitArgs args, MgGraphic splitter)
		{
			_isMouseOverSplitter = false;
			UpdateCursor();
		}

		void OnSplitterDragEnd(
			MgDragEndArgs args, MgGraphic splitter)
		{
			_isDraggingSplitter = false;
			UpdateCursor();
		}

		/// <summary>
		/// Records the press position as the drag origin and marks dragging, so the cursor stays in
		/// resize mode after the pointer leaves the splitter.
		/// </summary>
		void OnSplitterMouseDown(
			MgMouseDownArgs args, MgGraphic splitter)
		{
			args.UseForDrag(null);

			_dragLastRaycastCanvasPos = args.GetMouseCanvasPosition(splitter.MgCanvas);
			_isDraggingSplitter = true;
			UpdateCursor();
		}

		/// <summary>
		/// The splitter's index is also its left child's index. Example: child 100, fill 200, dx
		/// +20 gives 120 and 180, which is accepted. Only the child's width is stored; the fill's
		/// new width comes from the next layout. A step that would bring either width to 28 or
		/// below is dropped. _fill is read here, so this handler relies on a fill being present.
		/// </summary>
		void OnLeftSplitterDragTick(
			MgDragTickArgs args, MgGraphic splitter)
		{
			UpdateCursor();

			var newRaycastPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

			if (!newRaycastPos.HasValue)
			{
				return;
			}

			var splitterIndex = _leftSplitters.IndexOf(splitter);
			var dx = newRaycastPos.Value.x - _dragLastRaycastCanvasPos.x;

			var leftBounds = _leftDock[splitterIndex].DockBounds;
			leftBounds.width += dx;
			var fillBounds = _fill.DockBounds;
			fillBounds.width -= dx;

			if (leftBounds.width > 28
				&& fillBounds.width > 28)
			{
				_dragLastRaycastCanvasPos = newRaycastPos.Value;
				_leftDock[splitterIndex].DockBounds = leftBounds;
				_windowManager.InvalidateLayout();
			}
		}

		/// <summary>
		/// Here moving right shrinks the right child and widens the fill. Example: child 100, dx
		/// +20 gives child 80 and fill width plus 20. The same limit of more than 28 applies to
		/// both.
		/// </summary>
		void OnRightSplitterDragTick(
			MgDragTickArgs args, MgGraphic splitter)
		{
			UpdateCursor();

			var newRaycastPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

			if (!newRaycastPos.HasValue)
			{
				return;
			}

			var splitterIndex = _rightSplitters.IndexOf(splitter);
			var dx = newRaycastPos.Value.x - _dragLastRaycastCanvasPos.x;

			var leftBounds = _rightDock[splitterIndex].DockBounds;
			leftBounds.width -= dx;
			var fillBounds = _fill.DockBounds;
			fillBounds.width += dx;

			if (leftBounds.width > 28
				&& fillBounds.width > 28)
			{
				_dragLastRaycastCanvasPos = newRaycastPos.Value;
				_rightDock[splitterIndex].DockBounds = leftBounds;
				_windowManager.InvalidateLayout();
			}
		}

		/// <summary>
		/// Destroys every splitter from the end of each list; Dispose calls this after the children
		/// are handled.
		/// </summary>
		void DestroySplitters()
		{
			while (_leftSplitters.Count > 0)
			{
				var item = _leftSplitters[_leftSplitters.Count - 1];
				_leftSplitters.RemoveAt(_leftSplitters.Count - 1);
				GameObject.Destroy(item.gameObject);
			}
			while (_rightSplitters.Count > 0)
			{
				var item = _rightSplitters[_rightSplitters.Count - 1];
				_rightSplitters.RemoveAt(_rightSplitters.Count - 1);
				GameObject.Destroy(item.gameObject);
			}
		}

		/// <summary>
		/// Zenject placeholder factory: Create() builds the span with its constructor dependencies
		/// resolved from the container.
		/// </summary>
		public class Factory : PlaceholderFactory<DockHorizontalSpan>
		{
		}
	}
}
