/*
 * Shows a long list of rows while creating views only for the rows inside the current scroll
 * window. Each row is a lightweight RowModel kept in _rows. Any change, such as adding rows, a new
 * sort function, scrolling, toggling visibility or resizing, calls SetDirty, which registers the
 * list's transform for a layout rebuild. During the layout pass for the list's axis, Rebuild sorts
 * the rows if needed and stacks the visible rows along that axis. It then turns the normalized
 * scroll value into a visible window and marks each row clipped or not, storing its RectLocals.
 * Every frame, Update despawns the views of clipped rows and spawns and positions views for
 * unclipped ones. Scrolling input comes from the scrollbars and from dragging or using the mouse
 * wheel over the content panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Mathf = UnityEngine.Mathf;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Unity allows only one of these per GameObject. It works as its own canvas element, so it is
    /// rebuilt by the registry it registers with instead of by Unity's layout system.
    /// </summary>
    [AddComponentMenu("DALRELOR/List", 32), DisallowMultipleComponent]
    public class MgList : DalreLorControl, IMgCanvasElement
    {
        /// <summary>
        /// List order is display order. Each row's Index equals its position here, because AddRow
        /// appends with Index = Count, and sorting or disposing calls UpdateRowIndices.
        /// </summary>
        readonly List<RowModel> _rows = new List<RowModel>();
        /// <summary>
        /// Sums of the visible rows' sizes from the last layout pass. Only the total for the
        /// current layout's axis is recomputed, so the other one can be stale.
        /// </summary>
        float _layoutTotalWidth;
        float _layoutTotalHeight;
        /// <summary>
        /// Normalized scroll position, always between 0 and 1. For horizontal layouts 0 shows the
        /// left end. For vertical layouts 1 shows the top, because CalculateVerticalScrollBounds
        /// uses (1 - value).
        /// </summary>
        float _scrollValue;

        [SerializeField]
        bool _scrollable = true;

        /// <summary>
        /// May be set in the inspector or injected. Initialize asserts that it is present, and the
        /// scrolling code reads it without null checks.
        /// </summary>
        [SerializeField, InjectOptional]
        MgMonoControl _contentPanel = null;

        [SerializeField, InjectOptional]
        MgScrollbar _verticalScrollbar = null;

        [SerializeField, InjectOptional]
        MgScrollbar _horizontalScrollbar = null;

        [SerializeField]
        Layout _layout = Layout.Vertical;

        /// <summary>
        /// Sorting is deferred: setters only raise _sortDirty, and SortIfNecessary applies the sort
        /// once at the next rebuild, however many changes came in between.
        /// </summary>
        Comparison<RowModel> _sortFunction;
        bool _sortDirty;

        bool _inputScrolling = true;

        /// <summary>
        /// A value of -1 or 0 turns this off. A positive value makes every visible row exactly list
        /// height / count tall in vertical layouts. For example, a 300 px list with 3 rows gives
        /// 100 px per row. When it is at least the number of rows, the vertical scrollbar is also
        /// shown as full.
        /// </summary>
        int _fixedRowCount = -1;

        /// <summary>
        /// Fire after each horizontal or vertical rebuild, once rows have been positioned and
        /// clipped.
        /// </summary>
        readonly Subject _verticalLayoutUpdatedStream = new Subject();
        readonly Subject _horizontalLayoutUpdatedStream = new Subject();
        /// <summary>
        /// Owner-level streams carry the affected row. RowModel raises the attach and detach ones
        /// itself, and Dispose raises the removed one.
        /// </summary>
        readonly Subject<RowModel> _viewAttachedStream = new Subject<RowModel>();
        readonly Subject<RowModel> _viewDetachedStream = new Subject<RowModel>();
        readonly Subject<RowModel> _rowAddedStream = new Subject<RowModel>();
        readonly Subject<RowModel> _rowRemovedStream = new Subject<RowModel>();

        public RowModel AddRow()
        {
            return AddRow(null);
        }

        public RowModel AddRow(object tag)
        {
            // The new row starts clipped (see SetDefaults), so it gets no view until a rebuild
            // marks it unclipped and the next Update attaches one.
            var row = new RowModel(tag, this, _rows.Count);
            _rows.Add(row);
            _rowAddedStream.OnNext(row);

            MarkSortDirty();
            SetDirty();

            return row;
        }

        /// <summary>
        /// Constant priority reported for this element; subclasses may override it.
        /// </summary>
        public virtual int LayoutPriority
        {
            get { return 0; }
        }

        /// <summary>
        /// Setting a comparison, or null, only flags a resort. With null, the flag is cleared at
        /// the next rebuild without changing the order.
        /// </summary>
        public Comparison<RowModel> SortFunction
        {
            get
            {
                return _sortFunction;
            }
            set
            {
                _sortFunction = value;
                MarkSortDirty();
            }
        }

        void MarkSortDirty()
        {
            _sortDirty = true;
            SetDirty();
        }

        public bool Scrollable
        {
            get { return _scrollable; }
            set
            {
                // Only a real change toggles the scrollbars. UpdateScrollbarsIsActive also resets
                // the scroll to the start of the axis when scrolling is turned on.
                if (_scrollable != value)
                {
                    _scrollable = value;
                    UpdateScrollbarsIsActive();
                    SetDirty();
                }
            }
        }

        public float NormalizedScrollValue
        {
            get
            {
                return _scrollValue;
            }
            set
            {
                // Clamps the input. SetScroll then also syncs the scrollbar of the active axis.
                SetScroll(Mathf.Clamp01(value));
            }
        }

        /// <summary>
        /// Converts between the normalized scroll value and pixels, using the scrollable range:
        /// content length minus panel length along the layout's axis. For example, with 1000 px of
        /// rows in a 400 px panel the range is 600, so a normalized value of 0.5 reads as 300 px.
        /// When the content is shorter than the panel, the range is negative and so is this getter.
        /// </summary>
        public float PixelScrollValue
        {
            get
            {
                float scrollingRange = 0f;
                if (_layout == Layout.Horizontal || _layout == Layout.RightAlignedHorizontal)
                {
                    scrollingRange = _layoutTotalWidth - _contentPanel.RectTransform.rect.width;
                }
                else
                {
                    scrollingRange = _layoutTotalHeight - _contentPanel.RectTransform.rect.height;
                }

                return _scrollValue * scrollingRange;

            }
            set
            {
                float scrollingRange = 0f;
                if (_layout == Layout.Horizontal || _layout == Layout.RightAlignedHorizontal)
                {
                    scrollingRange = _layoutTotalWidth - _contentPanel.RectTransform.rect.width;
                }
                else
                {
                    scrollingRange = _layoutTotalHeight - _contentPanel.RectTransform.rect.height;
                }

                // A zero range means the content exactly fills the panel, so the code avoids
                // dividing by zero and scrolls to 0. With a negative range, a positive pixel value
                // divides to a negative number and clamps to 0.
                if (scrollingRange == 0f)
                {
                    SetScroll(0f);
                }
                else
                {
                    // Example: a range of 600 and a value of 150 px gives 0.25. A value of 900 px
                    // gives 1.5, which clamps to 1.
                    SetScroll(Mathf.Clamp01(value / scrollingRange));
                }
            }
        }

        public IObservableRx<Unit> VerticalLayoutUpdatedStream
        {
            get
            {
                return _verticalLayoutUpdatedStream;
            }
        }

        public IObservableRx<Unit> HorizontalLayoutUpdatedStream
        {
            get
            {
                return _horizontalLayoutUpdatedStream;
            }
        }

        public MgScrollbar VerticalScrollbar
        {
            get
            {
                return _verticalScrollbar;
            }
            set
            {
                _verticalScrollbar = value;
            }
        }

        public MgScrollbar HorizontalScrollbar
        {
            get
            {
                return _horizontalScrollbar;
            }
            set
            {
                _horizontalScrollbar = value;
            }
        }

        public MgMonoControl ContentPanel
        {
            get
            {
                return _contentPanel;
            }
            set
            {
                _contentPanel = value;
            }
        }

        public IRowViewFactory RowViewFactory
        {
            get;
            set;
        }

        public Layout ListLayout
        {
            get
            {
                return _layout;
            }
            set
            {
                if (value != _layout)
                {
                    _layout = value;
                    OnListLayoutChanged();
                }
            }
        }

        public float LayoutTotalWidth
        {
            get { return _layoutTotalWidth; }
        }

        public float LayoutTotalHeight
        {
            get { return _layoutTotalHeight; }
        }

        public IReadOnlyList<RowModel> Rows
        {
            get { return _rows; }
        }

        public IEnumerable<RowModel> ActiveRows
        {
            get { return _rows.Where(x => x.View != null); }
        }

        public IObservableRx<RowModel> RowRemovedStream
        {
            get { return _rowRemovedStream; }
        }

        public IObservableRx<RowModel> RowAddedStream
        {
            get { return _rowAddedStream; }
        }

        public IObservableRx<RowModel> ViewAttachedStream
        {
            get { return _viewAttachedStream; }
        }

        public IObservableRx<RowModel> ViewDetachedStream
        {
            get { return _viewDetachedStream; }
        }

        public bool AllowUserScroll
        {
            get { return _inputScrolling; }
            set { _inputScrolling = value; }
        }

        public int FixedRowCount
        {
            get { return _fixedRowCount; }
            set { _fixedRowCount = value; }
        }

        [Inject]
        public void Initialize()
        {
            // Everything below, as well as layout and scrolling, reads _contentPanel without null
            // checks, so a list without a panel is rejected here.
            Assert.IsNotNull(_contentPanel, "Content panel missing from MgList");

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.ValueChanged += OnVerticalScrollBarChanged;
            }

            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.ValueChanged += OnHorizontalScrollBarChanged;
            }

            // Applies the serialized layout: it shows the matching scrollbar, resets the scroll
            // and queues the first rebuild.
            OnListLayoutChanged();

            //we subscribe to events from the content panel to allow scrolling by click and drag and mousewheel
            _contentPanel.DragSourceStartStream.Subscribe((MgDragStartArgs args) =>
            {
                OnContentPanelDragStart(args);

            }).AddTo(_contentPanel);

            _contentPanel.MouseWheelStream.Subscribe((MgMouseWheelArgs args) =>
            {
                OnContentPanelMouseWheel(args);

            }).AddTo(_contentPanel);

            _contentPanel.DragSourceTickStream.Subscribe((MgDragTickArgs args) =>
            {
                OnContentPanelDragTick(args);

            }).AddTo(_contentPanel);
        }

        /// <summary>
        /// Screen position from the previous drag event. Each tick scrolls by the difference from
        /// this position and then replaces it.
        /// </summary>
        Vector2 _lastMousePosition;
        void OnContentPanelDragStart(MgDragStartArgs args)
        {
            //if list is not part of a canvas we do nothing, and if the args is used by someone else we also do nothing
            if (args.IsUsed || _canvas == null)
            {
                return;
            }

            // Seeds the reference position so the first tick measures movement from the press
            // point, not from a previous drag.
            _lastMousePosition = args.Mouse.ScreenPosition;

            // Marks the event used with the Silent accept method, so later handlers that check
            // IsUsed, as this one does, skip it.
            args.Use(null, MgDragAcceptMethods.Silent);
        }

        void OnContentPanelDragTick(MgDragTickArgs args)
        {
            if (!_inputScrolling)
            {
                return;
            }

            // The difference is previous minus current, so the content follows the pointer. For
            // example, dragging upward by 20 px gives y = -20 in Unity screen coordinates. That
            // lowers the vertical pixel scroll by 20, moving toward 0, which is the bottom end.
            var pixelDistanceMoved = _lastMousePosition - args.Mouse.ScreenPosition;
            _lastMousePosition = args.Mouse.ScreenPosition;

            switch (_layout)
            {
                //while we drag the panel, we want to scroll the list in the opposite direction
                case Layout.Horizontal:
                case Layout.RightAlignedHorizontal:
                {
                    PixelScrollValue = PixelScrollValue + pixelDistanceMoved.x;
                    break;
                }

                case Layout.Vertical:
                case Layout.BottomAlignedVertical:
                {
                    PixelScrollValue = PixelScrollValue + pixelDistanceMoved.y;
                    break;
                }
            }
        }

        void OnContentPanelMouseWheel(MgMouseWheelArgs args)
        {
            // The event is consumed before the AllowUserScroll check, so the wheel is swallowed
            // even when user scrolling is off.
            args.Use(); //we don't want other objects to receive the event

            if (!_inputScrolling)
            {
                return;
            }

            //mousewheel usually gives us 3 units per wheel click. Instead, we define the multiplier to return 100 units
            //per wheel click, so the user can scroll several rows per wheel click
            const float wheelScrollMultiplier = 100f;

            switch (_layout)
            {
                case Layout.Horizontal:
                case Layout.RightAlignedHorizontal:
                {
                    // Only the sign of the matching axis is used, or of the vertical axis when the
                    // matching one is zero. The magnitude comes from the full wheel vector, so a
                    // diagonal wheel input still scrolls by its whole length.
                    float wheelAxis = args.Mouse.WheelDelta.x != 0f ? args.Mouse.WheelDelta.x : args.Mouse.WheelDelta.y;
                    PixelScrollValue = PixelScrollValue + Mathf.Sign(wheelAxis) * args.Mouse.WheelDelta.magnitude * wheelScrollMultiplier;
                    break;
                }

                case Layout.Vertical:
                case Layout.BottomAlignedVertical:
                {
                    // Example: a wheel delta of (0, 1) gives +1 × 1 × 100 = +100 px. That moves
                    // the normalized value toward 1, which is the top in vertical layouts.
                    PixelScrollValue = PixelScrollValue + Mathf.Sign(args.Mouse.WheelDelta.y) * args.Mouse.WheelDelta.magnitude * wheelScrollMultiplier;
                    break;
                }
            }
        }

        protected override void OnDestroy()
        {
            // Disposing every row first despawns their views through the factory and raises
            // RowRemoved for each, while the scrollbars are still connected.
            ClearRows();

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.ValueChanged -= OnVerticalScrollBarChanged;
            }

            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.ValueChanged -= OnHorizontalScrollBarChanged;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Shows only the scrollbar for the layout's axis and moves the scroll to that axis's
        /// start: 1, the top, for vertical layouts and 0, the left, for horizontal ones. When
        /// scrolling is off, both scrollbars are hidden and the scroll value is left as it was.
        /// </summary>
        void UpdateScrollbarsIsActive()
        {
            if (_scrollable)
            {
                if (_layout == Layout.Vertical || _layout == Layout.BottomAlignedVertical)
                {
                    if (_horizontalScrollbar != null)
                    {
                        _horizontalScrollbar.gameObject.SetActive(false);
                    }

                    if (_verticalScrollbar != null)
                    {
                        _verticalScrollbar.gameObject.SetActive(true);
                    }

                    SetScroll(1.0f);
                }
                else
                {
                    if (_horizontalScrollbar != null)
                    {
                        _horizontalScrollbar.gameObject.SetActive(true);
                    }

                    if (_verticalScrollbar != null)
                    {
                        _verticalScrollbar.gameObject.SetActive(false);
                    }

                    SetScroll(0.0f);
                }
            }
            else
            {
                if (_verticalScrollbar != null)
                {
                    _verticalScrollbar.gameObject.SetActive(false);
                }

                if (_horizontalScrollbar != null)
                {
                    _horizontalScrollbar.gameObject.SetActive(false);
                }
            }
        }

        void OnListLayoutChanged()
        {
            UpdateScrollbarsIsActive();
            SetDirty();
        }

        /// <summary>
        /// Both the visible window and fixed row heights depend on the rect size, so any resize
        /// requires a new layout pass.
        /// </summary>
        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetDirty();
        }

        /// <summary>
        /// Uses SetScrollInternal instead of SetScroll so the value is not written back to the
        /// scrollbar that just reported it. Scrollbar input for the other axis is ignored.
        /// </summary>
        void OnHorizontalScrollBarChanged(float value)
        {
            if (!_inputScrolling)
            {
                return;
            }

            if (_layout == Layout.Horizontal || _layout == Layout.RightAlignedHorizontal)
            {
                SetScrollInternal(value);
            }
        }

        void OnVerticalScrollBarChanged(float value)
        {
            if (!_inputScrolling)
            {
                return;
            }

            if (_layout == Layout.Vertical || _layout == Layout.BottomAlignedVertical)
            {
                SetScrollInternal(value);
            }
        }

        /// <summary>
        /// Programmatic scroll entry point: it stores the clamped value and pushes it to the
        /// scrollbar of the active axis so the handle matches.
        /// </summary>
        public void SetScroll(float value)
        {
            SetScrollInternal(value);

            if (_layout == Layout.Vertical || _layout == Layout.BottomAlignedVertical)
            {
                if (_verticalScrollbar != null)
                {
                    _verticalScrollbar.Set(_scrollValue, false);
                }
            }
            else if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.Set(_scrollValue, false);
            }
        }

        /// <summary>
        /// NaN becomes 0 instead of reaching Clamp01. Other values are clamped, so 1.3 becomes 1.
        /// Every path that changes the scroll ends here, and each one queues a rebuild.
        /// </summary>
        void SetScrollInternal(float value)
        {
            if (float.IsNaN(value))
            {
                _scrollValue = 0f;
            }
            else
            {
                _scrollValue = Mathf.Clamp01(value);
            }

            SetDirty();
        }

        /// <summary>
        /// Acts only in the layout pass for its own axis. Sorting comes before layout so positions
        /// follow the sorted order. Layout comes before scrolling because the window and clipping
        /// read the fresh totals and row offsets.
        /// </summary>
        void IMgCanvasElement.Rebuild(MgCanvasUpdate executing)
        {
            if (executing == MgCanvasUpdate.LayoutLeftRightHorizontal)
            {
                if (_layout == Layout.Horizontal || _layout == Layout.RightAlignedHorizontal)
                {
                    SortIfNecessary();
                    UpdateHorizontalViewLayout();
                    UpdateHorizontalViewScrolling();
                    _horizontalLayoutUpdatedStream.OnNext(Unit.Default);
                }
            }
            else if (executing == MgCanvasUpdate.LayoutTopDownVertical)
            {
                if (_layout == Layout.Vertical || _layout == Layout.BottomAlignedVertical)
                {
                    SortIfNecessary();
                    UpdateVerticalViewLayout();
                    UpdateVerticalViewScrolling();
                    _verticalLayoutUpdatedStream.OnNext(Unit.Default);
                }
            }
        }

        public void SortIfNecessary()
        {
            if (_sortDirty)
            {
                // The flag is cleared before sorting, so a comparison that changes the sort
                // function only takes effect on the next rebuild.
                _sortDirty = false;

                if (_sortFunction != null)
                {
                    // List<T>.Sort is not stable, so rows that compare equal may swap places
                    // between sorts. Indices are rewritten afterwards to match the new order.
                    _rows.Sort(_sortFunction);
                    UpdateRowIndices();
                }
            }
        }

        void UpdateRowIndices()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].Index = i;
            }
        }

        /// <summary>
        /// Add new rows to end of list, but with given model tags
        /// </summary>
        public void AddRows(IEnumerable<object> tags)
        {
            // Goes through AddRow for each tag, so RowAdded fires and the list is dirtied once per
            // tag.
            foreach (var tag in tags)
            {
                AddRow(tag);
            }
        }

        public void RemoveRow<T>(T tag)
        {
            // Matches rows whose MainTag is a T equal to tag. Single throws unless exactly one row
            // matches. Dispose does the actual removal and bookkeeping.
            _rows.Where(x => x.MainTag is T && tag.Equals((T)x.MainTag)).Single().Dispose();
            SetDirty();
        }

        void SetDirty()
        {
            // Inactive lists register nothing. OnEnable calls SetDirty again so they catch up when
            // shown. The scrollbars are registered too so their size and position are rebuilt with
            // the list.
            if (IsActive)
            {
                if (_verticalScrollbar != null && _verticalScrollbar.transform != null)
                {
                    MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_verticalScrollbar.transform);
                }

                if (_horizontalScrollbar != null && _horizontalScrollbar.transform != null)
                {
                    MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_horizontalScrollbar.transform);
                }

                MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);

            }
        }

        protected override void OnDisable()
        {
            // Registers even though the list is going inactive, so one more layout pass sees its
            // disabled state.
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
            base.OnDisable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        public void ClearRows()
        {
            // Iterate through a copy of the original list to prevent an InvalidOperationException
            // "Collection was modified after the enumerator was instantiated."
            foreach (var row in _rows.ToList())
            {
                row.Dispose();
            }

            // Each Dispose removes its row from _rows, so the list must be empty once every copy
            // entry has been disposed.
            Assert.That(_rows.Count == 0);
        }

        /// <summary>
        /// Places visible rows side by side from x = 0, with widths from the row's factory. Hidden
        /// rows take no space and keep their old layout values. For example, visible rows 50 and 80
        /// px wide with a hidden row between them get lefts of 0 and 50 and a total of 130.
        /// </summary>
        void UpdateHorizontalViewLayout()
        {
            _layoutTotalWidth = 0f;

            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    row.LayoutTop = 0;
                    row.LayoutLeft = _layoutTotalWidth;
                    row.LayoutWidth = row.ViewFactory.GetRowViewWidth(row);
                    _layoutTotalWidth += row.LayoutWidth;
                }
            }
        }

        void UpdateVerticalViewLayout()
        {
            _layoutTotalHeight = 0;

            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    row.LayoutLeft = 0;
                    row.LayoutTop = _layoutTotalHeight;

                    // Order of precedence: a fixed row count, then the per-row override, then the
                    // factory height. The fixed height divides the list's own rect height, not the
                    // content panel's.
                    if (_fixedRowCount > 0)
                    {
                        row.LayoutHeight = RectTransform.rect.height / _fixedRowCount;
                    }
                    else if (row.OverrideLayoutHeight.HasValue)
                    {
                        row.LayoutHeight = row.OverrideLayoutHeight.Value;
                    }
                    else
                    {
                        row.LayoutHeight = row.ViewFactory.GetRowViewHeight(row);
                    }

                    _layoutTotalHeight += row.LayoutHeight;
                }
            }
        }

        void UpdateHorizontalScrollbarLayout(float availableWidth)
        {
            // When scrolling is off, UpdateScrollbarsIsActive should already have hidden the
            // scrollbar, and the assertion checks that.
            if (!_scrollable)
            {
                Assert.That(_horizontalScrollbar == null || !_horizontalScrollbar.gameObject.activeInHierarchy);
                return;
            }

            if (_horizontalScrollbar != null)
            {
                if (availableWidth >= _layoutTotalWidth)
                {
                    _horizontalScrollbar.size = 1f;
                    _horizontalScrollbar.Set(0f, false);
                }
                else
                {
                    // The handle size is the visible fraction. For example, a 200 px panel over
                    // 800 px of rows gives 0.25. When everything fits, the handle fills the bar
                    // and sits at 0.
                    _horizontalScrollbar.size = availableWidth / _layoutTotalWidth;
                    _horizontalScrollbar.Set(_scrollValue, false);
                }
            }
        }

        /// <summary>
        /// Returns the visible window [begin, end] in layout coordinates, which all row offsets are
        /// measured in. When the rows fit or scrolling is off, the window is pinned. A
        /// right-aligned list with 150 px of rows in a 400 px panel gets begin = -250, so the first
        /// row is drawn at x = 250 and the last one ends at the right edge.
        /// </summary>
        void CalculateHorizontalScrollBounds(float availableWidth, out float beginPosition, out float endPosition)
        {
            if (availableWidth >= _layoutTotalWidth || !_scrollable)
            {
                if (_layout == Layout.RightAlignedHorizontal)
                {
                    beginPosition = -availableWidth + _layoutTotalWidth;
                    endPosition = _layoutTotalWidth;
                }
                else
                {
                    beginPosition = 0f;
                    endPosition = availableWidth;
                }
            }
            else
            {
                // Example: 800 px of rows in a 200 px panel at scroll 0.5 gives begin = 0.5 × 600
                // = 300 and end = 500.
                beginPosition = _scrollValue * (_layoutTotalWidth - availableWidth);
                endPosition = beginPosition + availableWidth;
            }
        }

        void UpdateHorizontalViewScrolling()
        {
            float availableWidth = _contentPanel.RectTransform.rect.width;
            UpdateHorizontalScrollbarLayout(availableWidth);
            CalculateHorizontalScrollBounds(availableWidth, out float beginPosition, out float endPosition);

            foreach (var row in _rows)
            {
                // Hidden rows are forced to clipped so the next Update despawns any view they
                // still have.
                if (!row.IsVisible)
                {
                    row.IsClipped = true;
                    continue;
                }

                // A row is clipped only when it lies entirely outside the window. A row that just
                // touches an edge still gets a view. When scrolling is off, every visible row gets
                // a view.
                row.IsClipped = _scrollable && (endPosition < row.LayoutLeft || beginPosition > row.LayoutLeft + row.LayoutWidth);

                float xPosInParent = row.LayoutLeft - beginPosition;

                // The row fills the middle 80% of the list's height (anchors 0.1 to 0.9) and is
                // offset from the left edge by its position relative to the window.
                var rectLocals = new RectLocals();
                rectLocals.AnchorMin.y = 0.1f;
                rectLocals.AnchorMax.y = 0.9f;
                rectLocals.SizeDelta.y = 0f;
                rectLocals.AnchoredPosition.y = 0f;
                rectLocals.SetRect(HorzAnchor.Left, HorzEdge.Left, xPosInParent, row.LayoutWidth);
                row.RectLocals = rectLocals;
            }
        }

        void CalculateVerticalScrollBounds(float availableHeight, out float beginPosition, out float endPosition)
        {
            if (availableHeight >= _layoutTotalHeight || !_scrollable)
            {
                if (_layout == Layout.BottomAlignedVertical)
                {
                    beginPosition = -availableHeight + _layoutTotalHeight;
                    endPosition = _layoutTotalHeight;
                }
                else
                {
                    beginPosition = 0f;
                    endPosition = availableHeight;
                }
            }
            else
            {
                // The inverted value makes 1 the top. For example, 1000 px of rows in a 400 px
                // panel at scroll 0.25 gives begin = 0.75 × 600 = 450 and end = 850. A
                // bottom-aligned list whose rows fit gets a negative begin, which pushes its rows
                // down so the last one ends at the bottom.
                beginPosition = (1f - _scrollValue) * (_layoutTotalHeight - availableHeight);
                endPosition = beginPosition + availableHeight;
            }
        }

        void UpdateVerticalScrollbarLayout(float availableHeight)
        {
            if (!_scrollable)
            {
                Assert.That(_verticalScrollbar == null || !_verticalScrollbar.gameObject.activeInHierarchy);
                return;
            }

            if (_verticalScrollbar != null)
            {
                // When nothing can scroll, the handle fills the bar at 1, the top, and its graphic
                // is faded to transparent at once (duration 0, ignoring time scale). Otherwise it
                // is made opaque again.
                if (availableHeight >= _layoutTotalHeight || _fixedRowCount >= _rows.Count)
                {
                    _verticalScrollbar.size = 1f;
                    _verticalScrollbar.Set(1f, false);

                    if (_verticalScrollbar.targetGraphic != null)
                    {
                        _verticalScrollbar.targetGraphic.CrossFadeAlpha(0f, 0f, true);
                    }
                }
                else
                {
                    _verticalScrollbar.size = availableHeight / _layoutTotalHeight;
                    _verticalScrollbar.Set(_scrollValue, false);

                    if (_verticalScrollbar.targetGraphic != null)
                    {
                        _verticalScrollbar.targetGraphic.CrossFadeAlpha(1f, 0f, true);
                    }                    
                }
            }
        }

        /// <summary>
        /// Same per-row pass as the horizontal version, but rows are stretched to the full width
        /// (anchors 0 to 1) and offset down from the top edge.
        /// </summary>
        void UpdateVerticalViewScrolling()
        {
            float availableHeight = _contentPanel.RectTransform.rect.height;
            UpdateVerticalScrollbarLayout(availableHeight);
            CalculateVerticalScrollBounds(availableHeight, out float beginPosition, out float endPosition);

            foreach (var row in _rows)
            {
                if (!row.IsVisible)
                {
                    row.IsClipped = true;
                    continue;
                }

                row.IsClipped = _scrollable && (endPosition < row.LayoutTop || beginPosition > row.LayoutTop + row.LayoutHeight);

                float yPosInParent = row.LayoutTop - beginPosition;

                var rectLocals = new RectLocals();
                rectLocals.AnchorMin.x = 0f;
                rectLocals.AnchorMax.x = 1f;
                rectLocals.SizeDelta.x = 0f;
                rectLocals.AnchoredPosition.x = 0f;
                rectLocals.SetRect(VertAnchor.Top, VertEdge.Top, yPosInParent, row.LayoutHeight);
                row.RectLocals = rectLocals;
            }
        }

        public void Update()
        {
            // Runs every frame and is the only place views are created or destroyed. The layout
            // pass only sets IsClipped and RectLocals.
            UpdateViews();
        }

        void UpdateViews()
        {
            // All detaches happen before any attach, so views freed this frame go back to the
            // factory before new ones are requested.
            foreach (var row in _rows)
            {
                if (row.IsClipped && row.View != null)
                {
                    row.DetachView();
                }
            }

            foreach (var row in _rows)
            {
                if (!row.IsClipped)
                {
                    if (row.View == null)
                    {
                        row.AttachView();
                    }

                    // RectLocals are reapplied every frame to every unclipped row, so a scroll
                    // moves existing views without respawning them.
                    row.View.RectTransform.SetLocals(row.RectLocals);
                }
            }
        }

        /// <summary>
        /// Sums the heights of the visible rows before the row with the given Index, giving that
        /// row's top edge in layout coordinates. If no visible row matches, the sum covers all
        /// visible rows. The offset then shifts the target up by that many of the given row's
        /// heights. For example, with 40 px rows and a row at index 5, the position is 200, and an
        /// offset of 2 gives 120. The caller must step the returned enumerator, for example once
        /// per frame, for anything to happen.
        /// </summary>
        public IEnumerator<bool> FocusRowOnIndex(RowModel givenRow, int indexOffset)
        {
            float position = 0f; //position of the middle of the given row in the list

            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    if (row.Index == givenRow.Index)
                    {
                        break;
                    }

                    position += row.LayoutHeight;
                }
            }

            return FocusListOnPosition(position - indexOffset * givenRow.LayoutHeight);
        }

        IEnumerator<bool> FocusListOnPosition(float position)
        {
            // Current window top, (range) × (1 - scroll), minus the target gives the pixels to
            // travel. For example, a range of 600 at scroll 0.25 gives a top of 450. A target of
            // 150 gives a distance of 300, which normalizes to 0.5, so the animation ends near
            // scroll 0.75, a top of 150.
            float scrollDistance = (_layoutTotalHeight - _contentPanel.RectTransform.rect.height) * (1f - _scrollValue) - position; //scrolledAmount
            const float minScrollTime = 0.1f;
            const float maxScrollTime = 0.4f;

            //set scrollTime relative to scrollDistance, between minScrollTime and maxScrollTime
            float scrollTime = minScrollTime + (maxScrollTime - minScrollTime) * Mathf.Abs(scrollDistance / _contentPanel.RectTransform.rect.height);

            //normalize scrollDistance to 0..1 range
            scrollDistance /= _layoutTotalHeight - _contentPanel.RectTransform.rect.height;

            DateTime startTime = DateTime.Now;
            DateTime endTime = startTime.AddSeconds(scrollTime);
            float startingScrollValue = _scrollValue;
            float previousScrollValue = startingScrollValue; //check we are scrolling (your mouse may interfere)
            
            // Uses wall-clock time, so time scale does not affect it. It stops early if the scroll
            // value no longer equals the value it last set, for example after user input or
            // clamping at either end.
            while (DateTime.Now < endTime && previousScrollValue == _scrollValue)
            {
                double t = (DateTime.Now - startTime).TotalSeconds / scrollTime;

                // t runs from 0 toward 1 over scrollTime, and the cubic ease-out moves quickly at
                // first and slows near the target.
                float scrollValueToSet = startingScrollValue + scrollDistance * InterpolationHelper.Interpolate(InterpolationTypes.EaseOut, InterpolationFunctions.Cubic, t);
                //scrollValueToSet is normalized scrollValue (0..1), in range of [_scrollValue, _scrollValue + scrollDistance]
                previousScrollValue = scrollValueToSet;
                SetScrollInternal(scrollValueToSet);
                SetDirty();

                yield return true;
            }
        }

        Transform IMgCanvasElement.transform
        {
            get { return transform; }
        }

        /// <summary>
        /// No work is needed after the layout or graphic passes. All layout happens in Rebuild.
        /// </summary>
        void IMgCanvasElement.LayoutComplete()
        {
        }

        void IMgCanvasElement.GraphicUpdateComplete()
        {
        }

        /// <summary>
        /// The aligned variants differ from the plain ones only when the rows fit in the panel or
        /// scrolling is off. They then anchor the rows to the right or bottom edge instead of the
        /// left or top.
        /// </summary>
        public enum Layout
        {
            Horizontal,
            Vertical,
            RightAlignedHorizontal,
            BottomAlignedVertical,
        }

        /// <summary>
        /// Supplies views and sizes for rows. SpawnRowView must parent the view to the given
        /// transform, which AttachView asserts. Width is used only by horizontal layouts and height
        /// only by vertical ones, unless a fixed count or override applies.
        /// </summary>
        public interface IRowViewFactory
        {
            RowView SpawnRowView(RowModel model, Transform parent);
            void DespawnRowView(RowView view);
            float GetRowViewWidth(RowModel model);
            float GetRowViewHeight(RowModel model);
        }

        /// <summary>
        /// View-side proxy whose ActualControl is the row model. Model is set in AttachView and
        /// cleared in DetachView.
        /// </summary>
        public class RowView : MgProxyUiControl
        {
            protected override IMgControl ActualControl
            {
                get
                {
                    return Model;
                }
            }

            public RowModel Model
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Data and layout state for one row, owned by its MgList. It holds two disposable
        /// lifetimes: _disposables lasts until Dispose, while _viewDisposables is cleared every
        /// time the view is detached.
        /// </summary>
        public class RowModel : MgVirtualControlBase, IDisposable, IDisposableCollector
        {
            readonly MgList _owner;

            IRowViewFactory _viewPopulator;

            readonly Subject _viewAttachedStream = new Subject();
            readonly Subject _viewDetachedStream = new Subject();

            CompositeDisposable _viewDisposables;
            readonly CompositeDisposable _disposables = new CompositeDisposable();

            public RowModel(object tag, MgList owner, int index)
            {
                MainTag = tag;
                _owner = owner;
                IndexProperty = new ReactiveProperty<int>(index);
                // Starts clipped and visible, so the row takes layout space but has no view until
                // a layout pass marks it unclipped.
                SetDefaults();
            }

            /// <summary>
            /// Created lazily. Items added here last only as long as the current view.
            /// </summary>
            public CompositeDisposable ViewDisposables
            {
                get
                {
                    if (_viewDisposables == null)
                    {
                        _viewDisposables = new CompositeDisposable();
                    }
                    return _viewDisposables;
                }
            }

            /// <summary>
            /// Reactive so subscribers see the index change when rows are sorted or removed. The
            /// Index setter writes through it.
            /// </summary>
            public ReactiveProperty<int> IndexProperty
            {
                get; private set;
            }

            public int Index
            {
                get
                {
                    return IndexProperty.Value;
                }
                set
                {
                    IndexProperty.Value = value;
                }
            }

            void SetDefaults()
            {
                _isClipped = true;
                _isVisible = true;
            }

            // Ensures that this row is visible within the list
            public void EnsureIsVisibleInScroll()
            {
                // Relies on IsClipped from the last layout pass. A row that is even partly inside
                // the window counts as not clipped, so it does not scroll.
                if (_isClipped)
                {
                    ScrollToCenter();
                }
            }

            // Scrolls the list so this row is at the center
            public void ScrollToCenter()
            {
                //we can only calculate the needed normalized scroll position if we know row height, size of contentPanel... so we have to put these calculations here

                if (_owner._layout == Layout.Vertical)
                {
                    // Maps the row's top to a normalized value. For example, a top of 250 in 1000
                    // px of rows gives 1 - 0.25 = 0.75. This assumes layout has already run, since
                    // it reads the stored LayoutTop and totals.
                    _owner.SetScroll( Mathf.Clamp01(1f - ( LayoutTop / _owner._layoutTotalHeight) ) );
                }
                else if (_owner._layout == Layout.BottomAlignedVertical)
                {
                    _owner.SetScroll( Mathf.Clamp01(1f - ( LayoutTop / _owner._layoutTotalHeight) ) );
                }
                else if (_owner._layout == Layout.Horizontal)
                {
                    // Example: a row left of 300 in 1200 px of rows gives 0.25.
                    _owner.SetScroll( Mathf.Clamp01( LayoutLeft / _owner._layoutTotalWidth ) );
                }
                else if (_owner._layout == Layout.RightAlignedHorizontal)
                {
                    _owner.SetScroll( Mathf.Clamp01( LayoutLeft / _owner._layoutTotalWidth ) );
                }
  
            }

            public IObservableRx<Unit> ViewAttachedStream
            {
                get { return _viewAttachedStream; }
            }

            public IObservableRx<Unit> ViewDetachedStream
            {
                get { return _viewDetachedStream; }
            }

            bool _isVisible;

            public bool IsVisible
            {
                get
                {
                    return _isVisible;
                }
                set
                {
                    // Only a real change dirties the owner. A hidden row takes no layout space and
                    // is marked clipped, so its view is despawned at the next Update.
                    if (_isVisible != value)
                    {
                        _isVisible = value;
                        _owner.SetDirty();
                    }
                }
            }

            public RectLocals RectLocals { get; set; }

            bool _isClipped;

            public bool IsClipped
            {
                get
                {
                    return _isClipped;
                }
                set
                {
                    // Written by each layout pass and read by UpdateViews. Setting it directly
                    // takes effect only until the next rebuild.
                    _isClipped = value;
                }
            }

            public IRowViewFactory ViewFactory
            {
                get
                {
                    // A per-row factory overrides the owner's RowViewFactory. Setting one dirties
                    // the owner because sizes and views come from the factory.
                    if (_viewPopulator != null)
                    {
                        return _viewPopulator;
                    }

                    Assert.IsNotNull(_owner.RowViewFactory,
                        "Missing row view populator in MgList '{0}'", _owner.transform.GetFullTransformPath());

                    return _owner.RowViewFactory;
                }
                set
                {
                    _viewPopulator = value;
                    _owner.SetDirty();
                }
            }

            public override string Name
            {
                get
                {
                    return "MgListRowModel";
                }
            }

            /// <summary>
            /// Offsets and sizes in layout coordinates, written by the layout pass for visible rows
            /// only. Hidden rows keep stale values.
            /// </summary>
            public float LayoutLeft
            {
                get; set;
            }

            public float LayoutTop
            {
                get; set;
            }

            public float LayoutWidth
            {
                get; set;
            }

            public float LayoutHeight
            {
                get; set;
            }

            float? _overrideLayoutHeight;

            /// <summary>
            /// Used only in vertical layouts without a positive fixed row count. Null falls back to
            /// the factory height.
            /// </summary>
            public float? OverrideLayoutHeight
            {
                get
                {
                    return _overrideLayoutHeight;
                }
                set
                {
                    _overrideLayoutHeight = value;
                    _owner.SetDirty();
                }
            }

            public RowView View
            {
                get; set;
            }

            public MgList Owner
            {
                get
                {
                    return _owner;
                }
            }

            public bool HasView
            {
                get
                {
                    return View != null;
                }
            }

            /// <summary>
            /// Attach and detach must alternate, which the null and not-null assertions enforce.
            /// The owner's stream fires before the row's own stream. Position is applied afterwards
            /// by UpdateViews.
            /// </summary>
            public void AttachView()
            {
                Assert.IsNull(View);

                View = ViewFactory.SpawnRowView(this, _owner.ContentPanel.transform);
                Assert.IsEqual(View.transform.parent, _owner.ContentPanel.transform);
                View.Model = this;

                _owner._viewAttachedStream.OnNext(this);
                _viewAttachedStream.OnNext(Unit.Default);
            }

            public void DetachView()
            {
                Assert.IsNotNull(View);

                // View-scoped subscriptions end first. The detach streams then fire while View is
                // still set, so listeners can read it. Only after that is the view unlinked and
                // handed back to the factory.
                if (_viewDisposables != null)
                {
                    _viewDisposables.Clear();
                }

                _viewDetachedStream.OnNext(Unit.Default);
                _owner._viewDetachedStream.OnNext(this);

                var view = View;

                View.Model = null;
                View = null;

                ViewFactory.DespawnRowView(view);
            }

            /// <summary>
            /// Releases the view and both disposable sets, then removes the row from its owner.
            /// Reindexing shifts later rows. For example, disposing index 2 of 5 turns indices 3
            /// and 4 into 2 and 3.
            /// </summary>
            public void Dispose()
            {
                if (View != null)
                {
                    DetachView();
                }

                if (_viewDisposables != null)
                {
                    _viewDisposables.Dispose();
                }

                _disposables.Dispose();

                _owner._rows.RemoveWithConfirm(this);
                _owner._rowRemovedStream.OnNext(this);
                _owner.UpdateRowIndices();
                _owner.MarkSortDirty();
                _owner.SetDirty();
            }

            public void AddDisposable(IDisposable disposable)
            {
                // Items live until this row is disposed.
                _disposables.Add(disposable);
            }

            public void AddViewDisposable(IDisposable disposable)
            {
                // Items are released at the next DetachView, so they fit subscriptions tied to the
                // current view.
                if (_viewDisposables == null)
                {
                    _viewDisposables = new CompositeDisposable();
                }
                _viewDisposables.Add(disposable);
            }
        }
    }
}
