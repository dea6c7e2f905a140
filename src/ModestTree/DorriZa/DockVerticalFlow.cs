/*
 * Stacks child dock nodes vertically within its bounds, with a draggable splitter between each
 * pair of neighbours. Each layout pass rescales the children's previous heights to fill the space
 * left after the splitters, lays the children out from the top down and places the splitters in
 * the gaps. Dragging a splitter moves height between its two neighbours and invalidates the window
 * manager's layout. OptimizeDockLayout merges nested vertical flows into this one and removes the
 * flow when it holds one child or none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util.Debugging;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
	public class DockVerticalFlow : DockNodeBase
	{
		/// <summary>
		/// Children ordered from top to bottom; each holds this flow as its parent while it is
		/// listed.
		/// </summary>
		readonly List<DockNode> _children = new List<DockNode>();
		/// <summary>
		/// Splitter i sits between child i and child i+1.
		/// </summary>
		readonly List<MgMonoControl> _splitters = new List<MgMonoControl>();

		readonly DockSplitterFactory _splitterFactory;

		readonly WindowManager _windowManager;
		readonly CursorManager _cursorManager;

		readonly DockSplitterHelper _splitHelper;

		/// <summary>
		/// Canvas position of the last accepted drag step; each drag delta is measured from it.
		/// </summary>
		Vector2 _dragLastRaycastCanvasPos;
		bool _isMouseOverSplitter;
		bool _isDraggingSplitter;

		public DockVerticalFlow(
			DockRoot root, WindowManager windowManager,
			CursorManager cursorManager, DockSplitterFactory splitterFactory,
			DockSplitterHelper splitHelper)
			: base(root)
		{
			_windowManager = windowManager;
			_cursorManager = cursorManager;
			_splitterFactory = splitterFactory;
			_splitHelper = splitHelper;
		}

		public int ChildCount
		{
			get
			{
				return _children.Count;
			}
		}

		public List<DockNode> Children
		{
			get
			{
				return _children;
			}
		}

		public DockNode GetChild(int index)
		{
			return _children[index];
		}

		/// <summary>
		/// Clears the child's parent before removing it; the child is not disposed.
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
		/// Puts a new child at the same index and detaches the old one without disposing it.
		/// </summary>
		public void SetChild(int index, DockNode child)
		{
			_children[index].DetachParent(this);
			child.AssignParent(this);
			_children[index] = child;
		}

		/// <summary>
		/// With optimizedAway the flow was already emptied by OptimizeDockLayout; otherwise every
		/// child is detached and disposed recursively.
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

			DestroySplitters();

			base.Dispose(optimizedAway);
		}

		/// <summary>
		/// The height is read from the splitter's first child RectTransform rather than from the
		/// splitter itself.
		/// </summary>
		float GetSplitterHeight(int index)
		{
			return _splitters[index].RectTransform.GetChild(0)
				.GetComp<RectTransform>().rect.height;
		}

		public override void PerformDockLayout()
		{
			InitializeSplitters();

			float totalSplitterHeight = 0;

			for (int i = 0; i < _splitters.Count; i++)
			{
				totalSplitterHeight += GetSplitterHeight(i);
			}

			float totalChildrenHeight = 0;

			for (int i = 0; i < _children.Count; i++)
			{
				totalChildrenHeight += _children[i].DockBounds.height;
			}

			// Space to share, split by each child's share of totalChildrenHeight; e.g. height 410,
			// one 10-high splitter and children previously 100 and 300: the first gets 100/400*400
			// = 100 at y+310, the splitter is centred on y+310, and the last child takes the
			// remaining 300 at y.
			float remainingHeight = DockBounds.height - totalSplitterHeight;

			float curHeight = DockBounds.height;

			for (int i = 0; i < _children.Count - 1; i++)
			{
				var child = _children[i];

				float calculatedHeight = child.DockBounds.height / totalChildrenHeight * remainingHeight;

				curHeight -= calculatedHeight;

				child.DockBounds.Set(
					DockBounds.x, DockBounds.y + curHeight,
					DockBounds.width, calculatedHeight);

				child.PerformDockLayout();

				var splitterHeight = GetSplitterHeight(i);

				var splitterPos = new Vector2(DockBounds.x, DockBounds.y + curHeight - 0.5f*splitterHeight);

				curHeight -= splitterHeight;

				// The splitter's hit area spans the full width, with the helper's click size as
				// its height.
				var size = new Vector2(DockBounds.width, _splitHelper.SplitterClickSize);

				_splitHelper.LayoutVerticalSplitter(_splitters[i], splitterPos, size);
			}

			// The last child takes whatever height is left, so the children fill the bounds down
			// to the bottom.
			if (_children.Count > 0)
			{
				var lastChild = _children[_children.Count - 1];
				lastChild.DockBounds.Set(DockBounds.x, DockBounds.y, DockBounds.width, curHeight);
				lastChild.PerformDockLayout();
			}
		}

		public override void DetachChild(DockNode child)
		{
			int index = _children.IndexOf(child);
			DetachChild(index);
		}

		public override void ReplaceChild(DockNode oldChild, DockNode newChild)
		{
			int index = _children.IndexOf(oldChild);
			SetChild(index, newChild);
		}

		/// <summary>
		/// Returns the deepest node containing the point by recursing into the first child whose
		/// bounds contain it, or null when none does.
		/// </summary>
		public override DockNode FindNode(Vector2 pos)
		{
			for (int i = 0; i < _children.Count; i++)
			{
				if (_children[i].DockBounds.Contains(pos))
				{
					return _children[i].FindNode(pos);
				}
			}

			return null;
		}

		/// <summary>
		/// Depth-first search for the leaf that holds the window.
		/// </summary>
		public override DockNode FindNode(IWindow window)
		{
			for (int i = 0; i < _children.Count; i++)
			{
				var nodeResult = _children[i].FindNode(window);

				if (nodeResult != null)
				{
					return nodeResult;
				}
			}

			return null;
		}

		public override void FlattenNodes(List<DockNode> allNodes)
		{
			allNodes.Add(this);

			for (int i = 0; i < _children.Count; i++)
			{
				_children[i].FlattenNodes(allNodes);
			}
		}

		/// <summary>
		/// Makes at most one change per call and returns true if it did: a child's own
		/// optimization, then flattening a nested vertical flow (scanning from the last child),
		/// then removing an empty flow or replacing a one-child flow with that child in the parent.
		/// </summary>
		public override bool OptimizeDockLayout()
		{
			for (int i = _children.Count - 1; i >= 0; i--)
			{
				var child = _children[i];

				if (child.OptimizeDockLayout())
				{
					return true;
				}

				var childFlow = child as DockVerticalFlow;

				if (childFlow != null)
				{
					DetachChild(i);

					// We could add all children at the end but this will preserve
					// the order of the children when this is done
					for (int j = childFlow.ChildCount - 1; j >= 0; j--)
					{
						// Taking grandchildren from the last and inserting each at i keeps their
						// order: for A, B, C, first C goes in, then B before it, then A.
						var grandChild = childFlow.GetChild(j);
						childFlow.DetachChild(j);
						InsertChild(i, grandChild);
					}

					// The nested flow is now empty, as Dispose(true) asserts.
					childFlow.Dispose(true);

					return true;
				}
			}

			if (_children.Count == 0)
			{
				DockParent.DetachChild(this);
				Dispose(true);
				return true;
			}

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

		void InitializeSplitters()
		{
			// One splitter between each pair of children, and none for zero or one child.
			int amount = _children.Count == 0 ? 0 : _children.Count - 1;

			while (_splitters.Count < amount)
			{
				var splitter = _splitterFactory.Create("FlowVerticalSplitter_Panel");

				// Each subscription is tied to the splitter's lifetime, so destroying the splitter
				// ends it.
				splitter.MouseDownStream
					.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(splitter);
				splitter.DragSourceTickStream
					.Subscribe(x => OnSplitterDragTick(x, splitter)).AddTo(splitter);
				splitter.MouseEnterStream
					.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(splitter);
				splitter.MouseExitStream
					.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(splitter);
				splitter.DragSourceEndStream
					.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(splitter);

				splitter.transform.SetParent(DockRoot.LayoutTransform, false);

				_splitters.Add(splitter);
			}

			while (_splitters.Count > amount)
			{
				var splitter = _splitters[_splitters.Count - 1];
				_splitters.RemoveAt(_splitters.Count - 1);
				GameObject.Destroy(splitter.gameObject);
			}
		}

		void OnSplitterMouseEnter(MgMouseEnterArgs args, MgGraphic splitter)
		{
			args.Use();
			_isMouseOverSplitter = true;
			UpdateCursor();
		}

		/// <summary>
		/// The vertical drag cursor shows while any splitter is hovered or dragged, and the arrow
		/// otherwise.
		/// </summary>
		void UpdateCursor()
		{
			if (_isMouseOverSplitter || _isDraggingSplitter)
			{
				_cursorManager.ActiveCursor = CursorManager.CursorTypes.DragV;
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
		/// Claims the press as a drag and records the start position for the first delta.
		/// </summary>
		void OnSplitterMouseDown(MgMouseDownArgs args, MgGraphic splitter)
		{
			args.UseForDrag(null);
			_dragLastRaycastCanvasPos = args.GetMouseCanvasPosition(splitter.MgCanvas);
			_isDraggingSplitter = true;
			UpdateCursor();
		}

		void OnSplitterDragTick(MgDragTickArgs args, MgGraphic splitter)
		{
			UpdateCursor();

			var raycastCanvasPosOption = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

			// Ticks where the mouse has no position on the splitter's canvas are skipped.
			if (!raycastCanvasPosOption.HasValue)
			{
				return;
			}

			var raycastCanvasPos = raycastCanvasPosOption.Value;

			int index = _splitters.IndexOf(splitter);

			var childBefore = _children[index];
			var childAfter = _children[index+1];

			var rectBefore = childBefore.DockBounds;
			var rectAfter = childAfter.DockBounds;

			// Moves height from the child above to the child below by the vertical mouse delta,
			// keeping their total; e.g. heights 100 and 300 with delta 20 become 80 and 320.
			float deltaY = raycastCanvasPos.y - _dragLastRaycastCanvasPos.y;

			rectBefore.height -= deltaY;
			rectAfter.y -= deltaY;
			rectAfter.height += deltaY;

			// A step that would make either child shorter than 50 is dropped and the last position
			// kept, so the delta keeps growing from the last accepted point until a step fits.
			if (rectBefore.height >= 50 && rectAfter.height >= 50)
			{
				_dragLastRaycastCanvasPos = raycastCanvasPos;

				childBefore.DockBounds = rectBefore;
				childAfter.DockBounds = rectAfter;

				_windowManager.InvalidateLayout();
			}
		}

		void DestroySplitters()
		{
			while (_splitters.Count > 0)
			{
				var splitter = _splitters[_splitters.Count - 1];
				_splitters.RemoveAt(_splitters.Count - 1);
				GameObject.Destroy(splitter.gameObject);
			}
		}

		public class Factory : PlaceholderFactory<DockVerticalFlow>
		{
		}
	}
}
