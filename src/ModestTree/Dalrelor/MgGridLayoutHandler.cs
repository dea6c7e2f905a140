/*
 * Places a RectTransform's active children in fixed-size cells. It either fills rows left to right
 * and wraps when the next cell would pass the rect's width, or fills columns top to bottom and
 * wraps at its height. Children are first assigned to rows along the fill axis, then each row is
 * offset on the other axis by cell size plus spacing. Changing a setting, resizing the rect or
 * changing its children marks the transform dirty with MgCanvasUpdateRegistry. The registry caches
 * the children in its Layout phase and places them in one later phase, chosen by the layout
 * method.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    public class MgGridLayoutHandler : MgMonoBehaviourEvents, IMgChildLayoutWatcher, IMgCanvasElement
    {
        /// <summary>
        /// LeftRight fills rows across and stacks them downward; TopDown fills columns downward and
        /// places them rightward.
        /// </summary>
        public enum LayoutMethods
        {
            LeftRight,
            TopDown
        }

        private readonly List<RectTransform> _rectChildren = new List<RectTransform>();
        private readonly DisposeGroup _subscriptions = new DisposeGroup();
        /// <summary>
        /// Rows (columns for TopDown) kept between passes; the inner lists are cleared and reused
        /// rather than rebuilt.
        /// </summary>
        private readonly List<List<RectTransform>> _grid = new List<List<RectTransform>>();

        [SerializeField]
        private LayoutMethods _layoutMethod;

        /// <summary>
        /// x separates cells within a row, y separates rows.
        /// </summary>
        [SerializeField]
        private Vector2 _spacing;

        /// <summary>
        /// Cell of 100 by 100 units for newly added components.
        /// </summary>
        [SerializeField]
        private Vector2 _cellSize = new Vector2(100, 100);

        Transform IMgCanvasElement.transform
        {
            get { return this.transform; }
        }

        public RectTransform RectTransform
        {
            get { return (RectTransform) transform; }
        }

        public int LayoutPriority
        {
            get { return 1; }
        }

        public LayoutMethods LayoutMethod
        {
            get
            {
                return _layoutMethod;
            }
            set
            {
                _layoutMethod = value;
            }
        }

        public Vector2 Spacing
        {
            get
            {
                return _spacing;
            }

            set
            {
                if (_spacing != value)
                {
                    _spacing = value;
                    SetDirty();
                }
            }
        }

        public Vector2 CellSize
        {
            get
            {
                return _cellSize;
            }

            set
            {
                if (_cellSize != value)
                {
                    _cellSize = value;
                    SetDirty();
                }
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetDirty();
        }

        void OnTransformChildrenChanged()
        {
            SetDirty();
        }

        void OnChildTransformChanged()
        {
            SetDirty();
        }

        void SetDirty()
        {
            // Don't do anything if disabled
            if (!IsActive)
            {
                return;
            }

            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
        }

        /// <summary>
        /// LeftRight is placed in the LayoutTopDownVertical phase and TopDown in
        /// LayoutLeftRightHorizontal. The registry walks both of those from the shallowest element
        /// down, so the grid is placed before any of its queued children.
        /// </summary>
        public void Rebuild(MgCanvasUpdate executing)
        {
            if (executing == MgCanvasUpdate.Layout && IsActive)
            {
                UpdateChildrenCache();
            }

            if (executing == MgCanvasUpdate.LayoutTopDownVertical && IsActive
                && _layoutMethod == LayoutMethods.LeftRight)
            {
                LayoutChildrenLeftRight();
            }

            if (executing == MgCanvasUpdate.LayoutLeftRightHorizontal && IsActive
                && _layoutMethod == LayoutMethods.TopDown)
            {
                LayoutChildrenTopDown();
            }
        }

        void LayoutChildrenLeftRight()
        {
            Assert.IsEqual(_layoutMethod, LayoutMethods.LeftRight);

            ClearGrid();

            float currentWidth = 0;
            int currentRow = 0;
            float maxWidth = RectTransform.rect.width;
            float currentY = 0;

            for (int i = 0; i < _rectChildren.Count; i++)
            {
                var child = _rectChildren[i];

                // Example: with width 250, cell width 100 and spacing x 10, children go at 0 and
                // 110, then 220 + 100 > 250 starts row 1 at 0. A rect narrower than one cell wraps
                // even before the first child, which leaves row 0 empty and shifts every row down
                // by one step.
                if (currentWidth + _cellSize.x > maxWidth)
                {
                    currentWidth = 0;
                    currentRow++;
                }

                child.SetInsetAndSizeFromParentEdge(
                    RectTransform.Edge.Left, currentWidth, _cellSize.x);

                currentWidth += _cellSize.x + _spacing.x;

                GetRow(currentRow).Add(child);
            }

            // Trailing rows left empty by an earlier, larger layout only advance currentY after
            // every child has been placed, so they move nothing.
            for (int i = 0; i < _grid.Count; i++)
            {
                var row = _grid[i];

                for (int j = 0; j < row.Count; j++)
                {
                    row[j].SetInsetAndSizeFromParentEdge(
                        RectTransform.Edge.Top, currentY, _cellSize.y);
                }

                // Example: cell height 100 and spacing y 10 put rows at top insets 0, 110 and 220.
                currentY += _cellSize.y + _spacing.y;
            }
        }

        void LayoutChildrenTopDown()
        {
            Assert.IsEqual(_layoutMethod, LayoutMethods.TopDown);

            ClearGrid();

            float currentHeight = 0;
            int currentRow = 0;
            float maxHeight = RectTransform.rect.height;
            float currentX = 0;

            for (int i = 0; i < _rectChildren.Count; i++)
            {
                var child = _rectChildren[i];

                // Same wrapping rule along the height: a new column starts when the next cell
                // would pass the bottom.
                if (currentHeight + _cellSize.y > maxHeight)
                {
                    currentHeight = 0;
                    currentRow++;
                }

                child.SetInsetAndSizeFromParentEdge(
                    RectTransform.Edge.Top, currentHeight, _cellSize.y);

                currentHeight += _cellSize.y + _spacing.y;

                GetRow(currentRow).Add(child);
            }

            for (int i = 0; i < _grid.Count; i++)
            {
                var row = _grid[i];

                for (int j = 0; j < row.Count; j++)
                {
                    row[j].SetInsetAndSizeFromParentEdge(
                        RectTransform.Edge.Left, currentX, _cellSize.x);
                }

                currentX += _cellSize.x + _spacing.x;
            }
        }

        List<RectTransform> GetRow(int index)
        {
            // Adds empty lists until the index exists, so rows requested in increasing order never
            // leave gaps.
            while (_grid.Count <= index)
            {
                _grid.Add(new List<RectTransform>());
            }

            return _grid[index];
        }

        void ClearGrid()
        {
            // Empties each row but keeps the row lists, so the grid's row count never shrinks.
            for (int i = 0; i < _grid.Count; i++)
            {
                _grid[i].Clear();
            }
        }

        void UpdateChildrenCache()
        {
            // Same filter as the sequential handlers: children that aren't RectTransforms or are
            // inactive are skipped and take no cell.
            _rectChildren.Clear();
            for (int i = 0; i < RectTransform.childCount; i++)
            {
                var child = RectTransform.GetChild(i) as RectTransform;

                if (child != null && child.gameObject.activeInHierarchy)
                {
                    _rectChildren.Add(child);
                }
            }
        }

        public void LayoutComplete()
        { }

        public void GraphicUpdateComplete()
        { }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
            ValidateSetup();
            // OnDisable must have flushed the previous subscription before the handler is enabled
            // again.
            Assert.That(_subscriptions.IsEmpty);
            gameObject.GetOrAddComp<MgChildRectTransformDimensionsWatcher>()
                .ChildRectTransformDimensionsChangeStream.Subscribe(OnChildTransformChanged).AddTo(_subscriptions);
        }

        protected override void OnDisable()
        {
            _subscriptions.Flush();
            // Goes around SetDirty's IsActive check, so parents that watch child layout are still
            // queued.
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
            base.OnDisable();
        }

        void ValidateSetup()
        {
        }
    }
}
