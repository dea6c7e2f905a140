/*
 * Keeps a list of row models, lays out the visible ones vertically, horizontally or as a wrapping
 * grid, and spawns views only for rows that the content panel does not fully clip. Adding,
 * removing, sorting or scrolling calls SetDirty, which registers the list with the canvas update
 * registry. Rebuild then sorts if needed, computes each row's layout rectangle and the content
 * totals, derives scroll bounds from _scrollValue, and classifies each row's clipping. UpdateViews
 * runs in the post-layout phase and in every Update: it detaches views of fully clipped rows and
 * attaches views for the rest through the row view factory. Initialize must run through injection
 * before use, because it builds that factory, checks the content panel and wires scrollbar, wheel
 * and drag input.
 */
using ModestTree.Dalrelor.Internal;
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg List", 32)]
    [DisallowMultipleComponent]
    public partial class MgList : MgControl
        , IMgList, IMgCanvasElement
    {
        // This is a somewhat arbitrary limit that is just here to prevent people from
        // shrinking the handle down to be too small
        const float ScrollbarMinSize = 0.2f;
        /// <summary>
        /// Set in Initialize. UpdateRowViewFactory uses it to build the shared view factory when
        /// the row template carries a UiView component.
        /// </summary>
        UiPrefabListRowFactory.Factory _prefabListRowFactory = null!;
        /// <summary>
        /// Used only when the row template has no UiView. While it is still null,
        /// UpdateRowViewFactory returns without creating a factory.
        /// </summary>
        IUiBuilder _uiBuilder = null!;

        /// <summary>
        /// Rows in display order, hidden ones included. Each RowModel's Index is meant to match its
        /// position here. InsertRow and sorting renumber at once, while a removal only flags the
        /// numbers for the next Update.
        /// </summary>
        readonly List<RowModel> _rows = new List<RowModel>();

        /// <summary>
        /// Both layout streams fire at the end of the matching Rebuild phase, after row layout,
        /// scrollbar sizing and clipping have been computed.
        /// </summary>
        readonly Subject _verticalLayoutUpdatedStream = new Subject();
        readonly Subject _horizontalLayoutUpdatedStream = new Subject();
        /// <summary>
        /// List-wide streams that RowModel.AttachView and DetachView push into, alongside each
        /// row's own streams of the same name.
        /// </summary>
        readonly Subject<IMgListRowModel> _viewAttachedStream = new Subject<IMgListRowModel>();
        readonly Subject<IMgListRowModel> _viewDetachedStream = new Subject<IMgListRowModel>();
        readonly Subject<IMgListRowModel> _rowAddedStream = new Subject<IMgListRowModel>();
        readonly Subject<IMgListRowModel> _rowRemovedStream = new Subject<IMgListRowModel>();
        /// <summary>
        /// Emits the clamped scroll value on every SetScrollInternal call, even when the value did
        /// not change.
        /// </summary>
        readonly Subject<float> _scrollValueStream = new Subject<float>();
        /// <summary>
        /// Set to true while a user-driven scroll (wheel, drag tick or scrollbar) is applied and
        /// back to false right after. Subscribers therefore only see true during that synchronous
        /// update.
        /// </summary>
        readonly ReactiveProperty<bool> _modifiedStream = new ReactiveProperty<bool>();

        /// <summary>
        /// When false, the wheel handler and drag start ignore input and both scrollbars are kept
        /// inactive. The clipping passes also mark every visible row as unclipped.
        /// </summary>
        [SerializeField]
        bool _scrollable = true;
        /// <summary>
        /// The auto-hide flags hide a scrollbar only while the content fits in the panel along its
        /// axis. The hide flags hide it unconditionally. UpdateScrollBarsVisibility applies both in
        /// every LateUpdate.
        /// </summary>
        [SerializeField]
        bool _autoHideHorizontalScrollbar = false;
        [SerializeField]
        bool _autoHideVerticalScrollbar = false;
        [SerializeField]
        bool _hideHorizontalScrollbar = false;
        [SerializeField]
        bool _hideVerticalScrollbar = false;
        /// <summary>
        /// Pixels per unit of wheel delta magnitude. For example, a delta of (0, -2) at 100 moves
        /// PixelScrollValue by -200.
        /// </summary>
        [SerializeField]
        float _scrollSpeed = 100.0f;
        /// <summary>
        /// Changing it through ListLayout re-activates the scrollbars for the new axis, resets the
        /// scroll and revalidates the fixed counts.
        /// </summary>
        [SerializeField]
        MgListLayout _layout = MgListLayout.TopAlignedVertical;
        /// <summary>
        /// Rows are parented to this panel and clipped against its rect, which is the visible
        /// window. Initialize throws if it is still null after injection.
        /// </summary>
        [SerializeField, InjectOptional]
        IMgControl _contentPanel = null!;
        [SerializeField]
        MgScrollbar _verticalScrollbar = null!;
        [SerializeField]
        MgScrollbar _horizontalScrollbar = null!;
        /// <summary>
        /// Only positive values take effect. -1 or 0 means box-flow cells sit side by side with no
        /// gap.
        /// </summary>
        [Tooltip("This is the inner gap between two items, used when fixed column count is set. Same as flex row-gap.")]
        [SerializeField] int _boxLayoutHorizontalGap = -1;
        /// <summary>
        /// Prefab for row views. UpdateRowViewFactory turns it into RowViewFactory.
        /// </summary>
        [SerializeField]
        GameObject _rowViewTemplate = null!;

        /// <summary>
        /// Factory used by every row without its own ViewFactory override. OnDestroy disposes and
        /// clears it after the rows are gone.
        /// </summary>
        IMgListRowViewFactory? _rowViewFactory;
        /// <summary>
        /// Set by MarkSortDirty and consumed by SortIfNecessary at the start of a layout phase, so
        /// many additions in one frame lead to a single sort.
        /// </summary>
        bool _sortDirty;

        // NOTE: This is completely optional.  It is just used to cache the row indices
        // rather than recalculating them every single time, so it's purely a performance
        // based thing
        // The reason they are cached is because they are used for sorting, which only happens
        // infrequently. So there is no serious reason that we should be recalculating the
        // row indices with each sort, given that they're not that expensive to calculate
        bool _rowIndicesDirty;

        // This is a value that goes from 1 to 0
        float _scrollValue;

        /// <summary>
        /// Content extent from the last layout pass. Width is set by horizontal layout and box
        /// flow, height by vertical layout and box flow. Scroll bounds, scrollbar sizes and
        /// auto-hide compare them with the content panel's rect.
        /// </summary>
        float _layoutTotalWidth;
        float _layoutTotalHeight;

        /// <summary>
        /// Null means no sorting, so rows keep insertion and InsertRow order.
        /// </summary>
        Comparison<IMgListRowModel>? _sortFunction;
        /// <summary>
        /// Backs AllowUserScroll. When false, wheel input, drag ticks and scrollbar changes leave
        /// the scroll alone, but SetScroll and PixelScrollValue from code still work.
        /// </summary>
        bool _inputScrolling = true;
        /// <summary>
        /// Any value of 0 or less disables it. A positive count splits the list's own rect height
        /// (vertical layouts) or width (horizontal layouts) evenly among the visible rows.
        /// </summary>
        [SerializeField]
        int _fixedRowCount = -1;
        /// <summary>
        /// Only meaningful in box flow, where a positive count makes each cell the content panel
        /// width divided by this count.
        /// </summary>
        [SerializeField]
        int _fixedColumnCount = -1;

        public virtual int LayoutPriority
        {
            get { return 0; }
        }

        /// <summary>
        /// Setting it, even to the same delegate or to null, marks the sort dirty, so the next
        /// vertical or horizontal layout phase re-sorts.
        /// </summary>
        public Comparison<IMgListRowModel>? SortFunction
        {
            get { return _sortFunction; }
            set
            {
                _sortFunction = value;
                MarkSortDirty();
            }
        }

        public bool Scrollable
        {
            get { return _scrollable; }
            set
            {
                // Only a real change re-activates the scrollbars, which also resets the scroll to
                // the top or left, and requests a rebuild.
                if (_scrollable != value)
                {
                    _scrollable = value;
                    UpdateScrollbarsIsActive();
                    SetDirty();
                }
            }
        }

        // Unlike GetScroll(), this is the position in terms of pixels rather than
        // in terms of 0-1
        public float PixelScrollValue
        {
            get
            {
                float totalSize = 0f;

                // Box flow scrolls vertically, so it shares the height-based branch with the
                // vertical layouts.
                if (IsVerticalLayout || IsBoxVerticalFlowLayout)
                {
                    totalSize = UnseenHeight;
                }
                else if (IsHorizontalLayout)
                {
                    totalSize = UnseenWidth;
                }

                // Example: 1200 of content in a 400-high panel leaves 800 unseen, so a scroll
                // value of 0.25 reads as 200 pixels. In vertical layouts this counts up from the
                // bottom, because scroll value 1 is the top.
                return _scrollValue * totalSize;
            }
            set
            {
                float totalSize = 0f;

                // Example: 800 unseen pixels and a value of 200 give SetScroll(0.25). A value of
                // 1000 clamps to 1.
                if (IsVerticalLayout || IsBoxVerticalFlowLayout)
                {
                    totalSize = UnseenHeight;
                }
                else if (IsHorizontalLayout)
                {
                    totalSize = UnseenWidth;
                }

                if (totalSize == 0)
                {
                    // Avoid divide by zero
                    SetScroll(0);
                }
                else
                {
                    // When the content is shorter than the panel, the unseen size is negative.
                    // value / totalSize then takes the opposite sign, and Clamp01 folds it to 0 or
                    // 1.
                    SetScroll(Mathf.Clamp01(value / totalSize));
                }
            }
        }

        public IObservableRx<float> ScrollValueStream
        {
            get { return _scrollValueStream; }
        }

        // Take this frame into account
        // For best results all updates to the list should do this
        public IReadOnlyReactiveProperty<bool> ModifiedStream
        {
            get { return _modifiedStream; }
        }

        // When this is triggered, it indicates that the row layout sizes have been updated
        // and that we are about to update the scroll bar layouts for a vertically scrolled
        // list. This can be used to perform custom layout on the rows just before the scroll
        // bar has a chance to update itself
        public IObservableRx<Unit> VerticalLayoutUpdatedStream
        {
            get { return _verticalLayoutUpdatedStream; }
        }

        // See comment for VerticalLayoutUpdatedStream for a description
        public IObservableRx<Unit> HorizontalLayoutUpdatedStream
        {
            get { return _horizontalLayoutUpdatedStream; }
        }

        /// <summary>
        /// The setter casts to MgScrollbar, so any other IMgScrollbar implementation throws
        /// InvalidCastException.
        /// </summary>
        public IMgScrollbar VerticalScrollbar
        {
            get { return _verticalScrollbar; }
            set { _verticalScrollbar = (MgScrollbar)value; }
        }

        public IMgScrollbar HorizontalScrollbar
        {
            get { return _horizontalScrollbar; }
            set { _horizontalScrollbar = (MgScrollbar)value; }
        }

        /// <summary>
        /// These four flag setters only store the value. The effect appears at the next LateUpdate.
        /// </summary>
        public bool AutoHideVerticalScrollbar
        {
            get { return _autoHideVerticalScrollbar; }
            set { _autoHideVerticalScrollbar = value; }
        }

        public bool AutoHideHorizontalScrollbar
        {
            get { return _autoHideHorizontalScrollbar; }
            set { _autoHideHorizontalScrollbar = value; }
        }

        public bool HideVerticalScrollbar
        {
            get { return _hideVerticalScrollbar; }
            set { _hideVerticalScrollbar = value; }
        }

        public bool HideHorizontalScrollbar
        {
            get { return _hideHorizontalScrollbar; }
            set { _hideHorizontalScrollbar = value; }
        }

        public IMgControl ContentPanel
        {
            get { return _contentPanel; }
            set { _contentPanel = value; }
        }

        /// <summary>
        /// Write-only counterpart of _scrollSpeed.
        /// </summary>
        public float ScrollSpeed
        {
            set { _scrollSpeed = value; }
        }

        public GameObject RowViewTemplate
        {
            get { return _rowViewTemplate; }
            set
            {
                Assert.IsNotNull(value);
                _rowViewTemplate = value;
                // UpdateRowViewFactory asserts that no factory exists yet, so this setter only
                // succeeds while RowViewFactory is still null.
                UpdateRowViewFactory();
            }
        }

        /// <summary>
        /// A factory assigned here bypasses the template. Rows without their own override pick it
        /// up the next time their ViewFactory is read.
        /// </summary>
        public IMgListRowViewFactory? RowViewFactory
        {
            get { return _rowViewFactory; }
            set { _rowViewFactory = value; }
        }

        public MgListLayout ListLayout
        {
            get { return _layout; }
            set
            {
                // OnListLayoutChanged runs only on a real change, so re-assigning the current
                // layout does not reset the scroll.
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

        public IReadOnlyList<IMgListRowModel> Rows
        {
            get { return _rows; }
        }

        /// <summary>
        /// Rows that currently hold a spawned view, meaning they were not fully clipped at the last
        /// UpdateViews.
        /// </summary>
        public IEnumerable<IMgListRowModel> ActiveRows
        {
            get { return _rows.Where(x => x.View != null); }
        }

        /// <summary>
        /// Rows whose IsVisible flag is set, whether or not they are scrolled into view. Rows with
        /// the flag cleared take no layout space.
        /// </summary>
        public IEnumerable<IMgListRowModel> VisibleRows
        {
            get { return _rows.Where(x => x.IsVisible); }
        }

        public IObservableRx<IMgListRowModel> RowRemovedStream
        {
            get { return _rowRemovedStream; }
        }

        public IObservableRx<IMgListRowModel> RowAddedStream
        {
            get { return _rowAddedStream; }
        }

        // Reactively contains the views attached to this list
        public IObservableRx<IMgListRowModel> ViewAttachedStream
        {
            get { return _viewAttachedStream; }
        }

        // Reactively contains the views detached from this list
        public IObservableRx<IMgListRowModel> ViewDetachedStream
        {
            get { return _viewDetachedStream; }
        }

        public bool AllowUserScroll
        {
            get { return _inputScrolling; }
            set { _inputScrolling = value; }
        }

        // How many rows should be visible, regardless of their height
        public int FixedRowCount
        {
            get { return _fixedRowCount; }
            set
            {
                // ValidateFixedLayout asserts against the current layout, so a positive row count
                // set while in box flow trips the assertion. The layout should be chosen first.
                _fixedRowCount = value;
                ValidateFixedLayout();
            }
        }

        // How many columns should be visible, regardless of the row width
        public int FixedColumnCount
        {
            get { return _fixedColumnCount; }
            set
            {
                // A positive column count is only accepted in box flow. Under the linear layouts
                // the validation asserts unless it is -1.
                _fixedColumnCount = value;
                ValidateFixedLayout();
            }
        }

        bool IsHorizontalLayout
        {
            get
            {
                return _layout == MgListLayout.CenterHorizontal
                    || _layout == MgListLayout.LeftAlignedHorizontal
                    || _layout == MgListLayout.RightAlignedHorizontal;
            }
        }

        bool IsVerticalLayout
        {
            get
            {
                return _layout == MgListLayout.TopAlignedVertical
                    || _layout == MgListLayout.BottomAlignedVertical;
            }
        }

        /// <summary>
        /// Box flow wraps rows into a grid but scrolls vertically, so most vertical code paths test
        /// it together with IsVerticalLayout.
        /// </summary>
        bool IsBoxVerticalFlowLayout {
            get { return _layout == MgListLayout.BoxVerticalFlow; }
        }


        float UnseenWidth
        {
            // Content width beyond the panel, or a negative number when everything fits. It is
            // computed on each read from the last layout total and the panel's current rect.
            get { return _layoutTotalWidth - _contentPanel.RectTransform.rect.width; }
        }

        float UnseenHeight
        {
            // Same as UnseenWidth on the vertical axis. PixelScrollValue and FocusListOnPosition
            // scale between pixels and 0-1 scroll values with it.
            get { return _layoutTotalHeight - _contentPanel.RectTransform.rect.height; }
        }

        [Inject]
        public void Initialize(
            IUiBuilder uiBuilder,
            UiPrefabListRowFactory.Factory prefabListRowFactory)
        {
            _uiBuilder = uiBuilder;
            _prefabListRowFactory = prefabListRowFactory;

            // The factory can only be built once the injected builders are present, and the null
            // check below depends on it having been set here or assigned beforehand.
            UpdateRowViewFactory();

            if (_contentPanel == null)
            {
                throw Assert.CreateException("ContentPanel missing from " + GetType().Name + " '" + name + "'");
            }

            if (RowViewFactory == null)
            {
                throw Assert.CreateException("RowViewFactory missing from " + GetType().Name + " '" + name + "'");
            }

            // Scrollbar movement feeds back into the scroll only after these handlers are
            // attached. OnDestroy removes them.
            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.ValueChanged += OnVerticalScrollBarChanged;
            }

            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.ValueChanged += OnHorizontalScrollBarChanged;
            }

            // Applies the serialized layout: activates the right scrollbar, resets the scroll,
            // requests a rebuild and validates the fixed counts.
            OnListLayoutChanged();

            // Wheel events come from the list control itself, drag events from the content panel.
            // All three subscriptions are tied to the content panel through AddTo.
            Events.ScrollEvent
                .Subscribe(OnScrollWheel).AddTo(_contentPanel);

            _contentPanel.Events.DragSourceStart
                .Subscribe(OnContentPanelDragStart).AddTo(_contentPanel);

            _contentPanel.Events.DragSourceTick
                .Subscribe(OnContentPanelDragTick).AddTo(_contentPanel);
        }

        /// <summary>
        /// Sets the scroll from code regardless of AllowUserScroll. It then pushes the stored,
        /// clamped value to the scrollbar of the active axis through SetValueWithoutNotify, not to
        /// both bars.
        /// </summary>
        public void SetScroll(float value)
        {
            SetScrollInternal(value);

            if (IsVerticalLayout || IsBoxVerticalFlowLayout)
            {
                if (_verticalScrollbar != null)
                {
                    _verticalScrollbar.SetValueWithoutNotify(_scrollValue);
                }
            }
            else if (IsHorizontalLayout)
            {
                if (_horizontalScrollbar != null)
                {
                    _horizontalScrollbar.SetValueWithoutNotify(_scrollValue);
                }
            }
        }

        public void AddRows<T>(IEnumerable<T> tags)
        {
            foreach (var tag in tags)
            {
                AddRow(tag);
            }
        }

        /// <summary>
        /// Adds a row whose main tag is null.
        /// </summary>
        public IMgListRowModel AddRow()
        {
            return AddRow<object?>(null);
        }

        public IMgListRowModel AddRow<T>(T tag)
        {
            // The new row's index equals the current count, which is its position once added. It
            // starts fully clipped with no view until the next layout pass.
            var row = new RowModel(tag, this, _rows.Count);
            _rows.Add(row);

            _rowAddedStream.OnNext(row);

            MarkSortDirty();
            SetDirty();

            return row;
        }

        public IMgListRowModel InsertRow<T>(int position, T tag)
        {
            // The placeholder index 0 is replaced when UpdateRowIndices renumbers every row.
            // List.Insert requires position between 0 and Count. A set SortFunction may move the
            // row on the next layout pass.
            var row = new RowModel(tag, this, 0);

            _rows.Insert(position, row);
            UpdateRowIndices();

            _rowAddedStream.OnNext(row);

            MarkSortDirty();
            SetDirty();

            return row;
        }

        public void RemoveRows<T>(IEnumerable<T> tags)
        {
            foreach (var tag in tags)
            {
                RemoveRow(tag);
            }
        }

        public void ClearRows()
        {
            // Iterates over a copy because each RowModel.Dispose removes itself from _rows. The
            // assertion afterwards checks that every row did so.
            foreach (var model in _rows.ToList())
            {
                model.Dispose();
            }

            Assert.That(_rows.Count == 0);
        }

        /// <summary>
        /// Sums the LayoutHeight of visible rows before the first visible row whose Index matches,
        /// giving that row's top in a vertical layout. It then moves the target up by indexOffset
        /// of the given row's heights so that many rows stay above it. Example: 50-high rows, third
        /// row, offset 1 gives 100 - 50 = 50. If nothing matches, the sum covers every visible row.
        /// The returned enumerator must be stepped by the caller.
        /// </summary>
        public IEnumerator<bool> FocusRowOnIndex(IMgListRowModel givenRow, int indexOffset)
        {
            float itemStart = 0;
            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    if (row.Index == givenRow.Index)
                    {
                        break;
                    }

                    itemStart += row.LayoutHeight;
                }
            }

            return FocusListOnPosition(itemStart - (indexOffset * givenRow.Layout.height));
        }

        public void FocusListOnRow(IMgListRowModel givenRow)
        {
            // Counts the visible rows before givenRow. If givenRow is not among them, the count
            // equals the number of visible rows, which the int overload treats as out of range.
            int index = 0;
            foreach (var row in VisibleRows)
            {
                if (row == givenRow)
                {
                    break;
                }

                index++;
            }

            FocusListOnRow(index);
        }

        public void FocusListOnRow(int rowIndex)
        {
            // Maps a visible-row position linearly onto the scroll value, from 1 for the first row
            // (the top in vertical layouts) to 0 for the last. Example: 5 visible rows and index 2
            // give 2/4 = 0.5. With a single visible row, index 0 gives 0/0 = NaN, which
            // SetScrollInternal stores as 0.
            int nbrRows = VisibleRows.Count();
            if (rowIndex < 0 || rowIndex >= nbrRows)
            {
                //out of bound
                //scroll to the end
                SetScroll(1f);
            }
            else
            {
                float zeroToOne = (float)rowIndex / (float)(nbrRows - 1);
                SetScroll(1f - zeroToOne);
            }
        }

        protected void Update()
        {
            // While the flag set by a row's Dispose is up, rows are renumbered here before views
            // are synced.
            if (_rowIndicesDirty)
            {
                UpdateRowIndices();
            }

            // Re-applies the clipping states and RectLocals from the last rebuild every frame, so
            // views follow them even when no PostLayout phase ran.
            UpdateViews();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // A resized list changes the visible window and any fixed-count row sizes, so the
            // layout must run again.
            SetDirty();
        }

        protected override void OnDestroy()
        {
            // Rows are cleared first so their views go back through the factory before it is
            // disposed below.
            ClearRows();

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.ValueChanged -= OnVerticalScrollBarChanged;
            }

            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.ValueChanged -= OnHorizontalScrollBarChanged;
            }

            if (_rowViewFactory != null)
            {
                _rowViewFactory.Dispose();
                _rowViewFactory = null;
            }

            base.OnDestroy();
        }

        protected override void OnDisable()
        {
            // Registers the transform directly, because SetDirty returns early once the component
            // is no longer active.
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(this.transform);
            base.OnDisable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // SetDirty runs after base.OnEnable so its IsActive check passes, and changes made
            // while disabled get laid out.
            SetDirty();
        }

        protected virtual void LateUpdate()
        {
            // Re-evaluates scrollbar visibility every frame after Update, possibly overriding what
            // UpdateScrollbarsIsActive set.
            UpdateScrollBarsVisibility();
        }

        void SortIfNecessary()
        {
            // The flag is cleared even when no sort function is set, so only a later MarkSortDirty
            // or SortFunction assignment triggers another sort.
            if (_sortDirty)
            {
                _sortDirty = false;

                if (_sortFunction != null)
                {
                    // The comparer reads SortFunction on each comparison and treats a null
                    // function as equal. List.Sort is not stable, so rows ranked equal may swap.
                    // Renumbering afterwards keeps each Index in line with the new order.
                    _rows.Sort((x, y) => SortFunction?.Invoke(x, y) ?? 0);
                    UpdateRowIndices();
                }
            }
        }

        public void MarkSortDirty()
        {
            // Also requests a rebuild, because sorting only happens inside a layout phase of
            // Rebuild.
            _sortDirty = true;
            SetDirty();
        }

        void ValidateFixedLayout()
        {
            // A fixed column count belongs only to box flow and a fixed row count only to the
            // linear layouts. -1 is the unset value both checks expect.
            if (IsVerticalLayout || IsHorizontalLayout)
            {
                Assert.That(_fixedColumnCount == -1,
                    $"List '{name}' using unsupported fixed column count when LayoutMode is not BoxVerticalFlow");
            }
            if (IsBoxVerticalFlowLayout)
            {
                Assert.That(_fixedRowCount == -1,
                    $"List '{name}' using unsupported fixed row count when LayoutMode is BoxVerticalFlow");
            }
        }

        void OnContentPanelDragStart(IMgDragStartArgs args)
        {
            // Only left-button drags that nothing else has used are claimed, and only while the
            // list is scrollable. Any other drag is left for other handlers.
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            if (args.IsUsed || !_scrollable)
            {
                return;
            }

            args.Use();
        }

        void OnContentPanelDragTick(IMgDragTickArgs args)
        {
            // Only AllowUserScroll is checked here. Scrollable is checked when the drag starts.
            if (!_inputScrolling)
            {
                return;
            }

            var dragDelta = args.DragDelta;
            _modifiedStream.Value = true;

            if (IsVerticalLayout || IsBoxVerticalFlowLayout)
            {
                // Vertical drags subtract delta.y. Example: with 800 unseen pixels at scroll 0.5
                // (400 px), a delta.y of 40 gives 360 px, which is scroll 0.45.
                PixelScrollValue -= dragDelta.y;
            }
            else if (IsHorizontalLayout)
            {
                PixelScrollValue += dragDelta.x;
            }

            _modifiedStream.Value = false;
        }

        void OnScrollWheel(IMgScrollArgs args)
        {
            if (!_inputScrolling || !_scrollable)
            {
                return;
            }

            // The event is consumed before the scroll changes, so other handlers should not act on
            // the same wheel movement.
            args.Use();
            _modifiedStream.Value = true;

            if (IsVerticalLayout || IsBoxVerticalFlowLayout)
            {
                // Moves by the sign of the vertical delta times the delta's full magnitude times
                // the speed. A delta of (0, 1) at speed 100 adds 100 pixels, which raises the
                // scroll value toward the top in vertical layouts.
                PixelScrollValue += Mathf.Sign(args.ScrollDelta.y) * args.ScrollDelta.magnitude * _scrollSpeed;
            }
            else if (IsHorizontalLayout)
            {
                // The horizontal branch also takes its sign from ScrollDelta.y, so an ordinary
                // vertical wheel moves a horizontal list.
                PixelScrollValue += Mathf.Sign(args.ScrollDelta.y) * args.ScrollDelta.magnitude * _scrollSpeed;
            }

            _modifiedStream.Value = false;
        }

        void UpdateScrollbarsIsActive()
        {
            // Shows only the active axis's scrollbar and resets the scroll to 1 (top) for vertical
            // and box flow, or 0 (left) for horizontal. A non-scrollable list turns both bars off
            // without touching the scroll.
            if (_scrollable)
            {
                if (IsVerticalLayout || IsBoxVerticalFlowLayout)
                {
                    if (_horizontalScrollbar != null)
                    {
                        _horizontalScrollbar.gameObject.SetActive(false);
                    }

                    if (_verticalScrollbar != null)
                    {
                        _verticalScrollbar.gameObject.SetActive(true);
                    }

                    SetScroll(1);
                }
                else if (IsHorizontalLayout)
                {
                    if (_horizontalScrollbar != null)
                    {
                        _horizontalScrollbar.gameObject.SetActive(true);
                    }

                    if (_verticalScrollbar != null)
                    {
                        _verticalScrollbar.gameObject.SetActive(false);
                    }

                    SetScroll(0);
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
            ValidateFixedLayout();
        }

        void OnHorizontalScrollBarChanged(float value)
        {
            if (!_inputScrolling)
            {
                return;
            }

            // Changes from the horizontal bar only count when the layout is horizontal.
            // SetScrollInternal is used so the value is not written back to the bar that sent it.
            if (IsHorizontalLayout)
            {
                _modifiedStream.Value = true;
                SetScrollInternal(value);
                _modifiedStream.Value = false;
            }
        }

        void OnVerticalScrollBarChanged(float value)
        {
            if (!_inputScrolling)
            {
                return;
            }

            // Vertical and box-flow layouts take their scroll from this bar. The handling
            // otherwise matches OnHorizontalScrollBarChanged.
            if (IsVerticalLayout || IsBoxVerticalFlowLayout)
            {
                _modifiedStream.Value = true;
                SetScrollInternal(value);
                _modifiedStream.Value = false;
            }
        }

        void SetScrollInternal(float value)
        {
            // NaN, for example from 0/0 in FocusListOnRow, becomes 0. Every other value is clamped
            // to 0..1 before it is stored, broadcast and followed by a rebuild request.
            if (float.IsNaN(value))
            {
                _scrollValue = 0;
            }
            else
            {
                _scrollValue = Mathf.Clamp01(value);
            }

            _scrollValueStream.OnNext(_scrollValue);
            SetDirty();
        }

        void IMgCanvasElement.Rebuild(MgCanvasUpdate executing)
        {
            switch (executing)
            {
                case MgCanvasUpdate.LayoutTopDownVertical:
                {
                    // Each layout phase runs only for its own axis, and box flow uses the vertical
                    // phase.
                    if (!IsVerticalLayout && !IsBoxVerticalFlowLayout)
                    {
                        break;
                    }

                    // Sorting comes first so positions are computed in the new order. Layout then
                    // fills sizes and totals, and the scrolling pass needs those totals for its
                    // bounds and clipping.
                    SortIfNecessary();

                    UpdateVerticalViewLayout();
                    UpdateVerticalViewScrolling();

                    _verticalLayoutUpdatedStream.OnNext(Unit.Default);
                    break;
                }
                case MgCanvasUpdate.LayoutLeftRightHorizontal:
                {
                    if (!IsHorizontalLayout)
                    {
                        break;
                    }

                    SortIfNecessary();

                    UpdateHorizontalViewLayout();
                    UpdateHorizontalViewScrolling();

                    _horizontalLayoutUpdatedStream.OnNext(Unit.Default);
                    break;
                }
                case MgCanvasUpdate.PostLayout:
                {
                    // View attachment runs in PostLayout for every layout, after clipping and
                    // RectLocals are final.
                    UpdateViews();
                    break;
                }
            }
        }

        void IMgCanvasElement.LayoutComplete()
        {
        }

        void UpdateRowIndices()
        {
            // Rewrites every row's Index with its position in one linear pass. It is called after
            // an insert, after a sort, and from Update while the indices are flagged.
            var length = _rows.Count;

            for (int i = 0; i < length; i++)
            {
                _rows[i].Index = i;
            }
        }

        void SetRowIndicesDirty()
        {
            _rowIndicesDirty = true;
        }

        void SetDirty()
        {
            // Does nothing while the component is inactive. OnEnable calls it again, so requests
            // made in that state are not lost.
            if (!IsActive())
            {
                return;
            }

            // Each scrollbar that is present is queued for layout and graphic rebuild. The list's
            // own layout rebuild is what leads to Rebuild being called.
            if (_verticalScrollbar != null && _verticalScrollbar.transform != null)
            {
                MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_verticalScrollbar.transform);
                CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_verticalScrollbar);
            }

            if (_horizontalScrollbar != null && _horizontalScrollbar.transform != null)
            {
                MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_horizontalScrollbar.transform);
                CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_horizontalScrollbar);
            }

            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(this.transform);
        }

        void UpdateRowViewFactory()
        {
            // A factory that already exists makes this assertion fail, so the template-based
            // factory is built only once.
            Assert.IsNull(_rowViewFactory);

            if (_rowViewTemplate != null)
            {
                // A template with a UiView gets the injected prefab factory, which parents rows to
                // the content panel. Any other template goes through a UiFactoryPrefab wrapped in
                // MgListRowViewFactory.
                if (_rowViewTemplate.TryGetComponent(out UiView view))
                {
                    _rowViewFactory = _prefabListRowFactory.Create(ContentPanel.transform, view);
                }
                else
                {
                    if (_uiBuilder == null)
                    {
                        return;
                    }

                    var factory = new UiFactoryPrefab(_uiBuilder, _rowViewTemplate);
                    _rowViewFactory = new MgListRowViewFactory(this, factory);
                }
            }
        }

        void UpdateScrollBarsVisibility()
        {
            // Before injection there is no content panel to measure, so visibility is left
            // unchanged.
            if (_contentPanel == null)
            {
                return;
            }

            if (_verticalScrollbar != null)
            {
                if (!_scrollable || _hideVerticalScrollbar)
                {
                    _verticalScrollbar.gameObject.SetActive(false);
                }
                else
                {
                    // Auto-hide only applies when the layout uses this axis and the content fits.
                    // For example, 300 of content in a 400-high panel hides the bar, and 401 shows
                    // it.
                    var shouldHideScrollbar = AutoHideVerticalScrollbar &&
                                              (IsVerticalLayout || IsBoxVerticalFlowLayout) &&
                                              _layoutTotalHeight <= _contentPanel.RectTransform.rect.height;
                    _verticalScrollbar.gameObject.SetActive(!shouldHideScrollbar);
                }
            }

            if (_horizontalScrollbar != null)
            {
                if (!_scrollable || _hideHorizontalScrollbar)
                {
                    _horizontalScrollbar.gameObject.SetActive(false);
                }
                else
                {
                    var shouldHideScrollbar = AutoHideHorizontalScrollbar &&
                                               IsHorizontalLayout &&
                                               _layoutTotalWidth <= _contentPanel.RectTransform.rect.width;
                    _horizontalScrollbar.gameObject.SetActive(!shouldHideScrollbar);
                }
            }
        }

        void UpdateHorizontalViewLayout()
        {
            // Places visible rows left to right with no gaps, all at top 0. Hidden rows keep their
            // old layout values and take no space. Example: a 600-wide list with fixedRowCount 3
            // gives 200-wide rows at 0, 200 and 400, and a total of 600.
            _layoutTotalWidth = 0f;

            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    row.LayoutTop = 0f;
                    row.LayoutLeft = _layoutTotalWidth;

                    if (_fixedRowCount > 0)
                    {
                        row.LayoutWidth = RectTransform.rect.width/_fixedRowCount;
                    }
                    else
                    {
                        row.LayoutWidth = row.ViewFactory.GetRowViewWidth();
                    }

                    _layoutTotalWidth += row.LayoutWidth;
                }
            }
        }

        void UpdateVerticalViewLayout()
        {
            // Linear layouts stack visible rows top-down from 0. Box flow places them in grid
            // lines of maxRowsPerCol cells, and _layoutTotalHeight sums one height per line.
            _layoutTotalHeight = 0f;
            float boxRowWidth = 0f;

            float maxRowsPerCol = 1;

            // Cell width comes from the fixed column count or from the first row's factory width,
            // and the column count is at least 1. Example: a 320-wide panel with 100-wide cells
            // gives floor(3.2) = 3 columns and a total width of 300.
            if (IsBoxVerticalFlowLayout && _rows.Count > 0)
            {
                //use the width of the first element as computing width for box layout
                var allocatedGridBoxWidth = ContentPanel.RectTransform.rect.width;
                if (_fixedColumnCount > 0)
                {
                    boxRowWidth = allocatedGridBoxWidth / _fixedColumnCount;
                }
                else
                {
                    //use first element to know item width
                    boxRowWidth = _rows[0].ViewFactory.GetRowViewWidth();
                }
                //how many elements in a row
                maxRowsPerCol = Mathf.Max(1, Mathf.FloorToInt(allocatedGridBoxWidth / boxRowWidth));
                //we count the cell width together with the inner gap to know the full width occupied by the list
                _layoutTotalWidth = maxRowsPerCol * boxRowWidth;
            }

            // lastColHeight is the top of the current grid line. i counts only visible rows, so
            // hidden rows leave no holes in the grid.
            float lastColHeight = 0f;
            int i = 0;

            foreach (var row in _rows)
            {
                if (row.IsVisible)
                {
                    if (IsVerticalLayout)
                    {
                        row.LayoutLeft = 0f;
                        row.LayoutTop = _layoutTotalHeight;

                        // A positive fixed row count wins over both OverrideLayoutHeight and the
                        // factory height.
                        if (_fixedRowCount > 0)
                        {
                            row.LayoutHeight = RectTransform.rect.height/_fixedRowCount;
                        }
                        else if (row.OverrideLayoutHeight.HasValue)
                        {
                            row.LayoutHeight = row.OverrideLayoutHeight.Value;
                        }
                        else
                        {
                            row.LayoutHeight = row.ViewFactory.GetRowViewHeight();
                        }

                        _layoutTotalHeight += row.LayoutHeight;
                    }
                    else if (IsBoxVerticalFlowLayout)
                    {
                        // Example: gap 12 with 3 columns gives a reduction of 12 × 2/3 = 8. Cells
                        // sit at 0, 104 and 208 with width 92, so the last one ends at 300, the
                        // same total as without a gap.
                        var hgap = _boxLayoutHorizontalGap > 0 ? _boxLayoutHorizontalGap : 0f;
                        var hgapReductionFactor = hgap * ((maxRowsPerCol - 1f) / maxRowsPerCol);

                        float colX = (i % maxRowsPerCol);
                        float itemX = (boxRowWidth + (hgap - hgapReductionFactor)) * colX;
                        row.LayoutLeft = itemX;
                        row.LayoutTop = lastColHeight;

                        if (row.OverrideLayoutHeight.HasValue)
                        {
                            row.LayoutHeight = row.OverrideLayoutHeight.Value;
                        }
                        else
                        {
                            row.LayoutHeight = row.ViewFactory.GetRowViewHeight();
                        }

                        //Note that width is just a display accessory: top-down we need to know the available width,
                        //so we must reduce the item width by the gap width.
                        //But, because we count already _layoutTotalWidth as the sum of the col widths, no need to take into
                        //account the gap between cols in the column width.
                        row.LayoutWidth = boxRowWidth - hgapReductionFactor;

                        // The total height grows by the first cell's height in each grid line,
                        // while the next line's top grows by the last cell's height. Cells of
                        // differing heights in one line can therefore make the two differ.
                        if (colX == 0)
                        {
                            _layoutTotalHeight += row.LayoutHeight;
                        }

                        if ((i + 1) % maxRowsPerCol == 0)
                        {
                            lastColHeight += row.LayoutHeight;
                        }
                    }

                    ++i;
                }
            }
        }

        void UpdateHorizontalScrollbarLayout(float availableWidth)
        {
            // A non-scrollable list is expected to have its horizontal bar inactive already, and
            // nothing is resized.
            if (!_scrollable)
            {
                Assert.That(_horizontalScrollbar == null || !_horizontalScrollbar.gameObject.activeInHierarchy);
                return;
            }

            if (_horizontalScrollbar != null)
            {
                // When the content fits, the bar is full size at 0 and its handle is faded out
                // instantly. Otherwise the size is the visible fraction, at least
                // ScrollbarMinSize. Example: 500 of 2000 gives 0.25, and 500 of 5000 gives 0.1,
                // raised to 0.2.
                if (availableWidth >= _layoutTotalWidth)
                {
                    _horizontalScrollbar.Size = 1;
                    _horizontalScrollbar.SetValueWithoutNotify(0);

                    // Hide the handle if we are fully scrolled to be less confusing
                    _horizontalScrollbar.targetGraphic?.CrossFadeAlpha(0, 0, true);
                }
                else
                {
                    _horizontalScrollbar.Size = Mathf.Max(ScrollbarMinSize, availableWidth / _layoutTotalWidth);
                    _horizontalScrollbar.SetValueWithoutNotify(_scrollValue);

                    _horizontalScrollbar.targetGraphic?.CrossFadeAlpha(1f, 0, true);
                }
            }
        }

        void CalculateHorizontalScrollBounds(float availableWidth, out float beginPosition, out float endPosition)
        {
            // beginPosition and endPosition are content coordinates of the panel's left and right
            // edges. When content fits or scrolling is off, alignment decides. With 300 of content
            // in a 500 panel, right alignment gives begin -200 so rows shift right by 200, centre
            // gives -100 to 400, and left gives 0 to 500.
            if (availableWidth >= _layoutTotalWidth || !_scrollable)
            {
                if (_layout == MgListLayout.RightAlignedHorizontal)
                {
                    beginPosition = -availableWidth + _layoutTotalWidth;
                    endPosition = _layoutTotalWidth;
                }
                else if (_layout == MgListLayout.CenterHorizontal)
                {
                    beginPosition = (_layoutTotalWidth - availableWidth) / 2.0f;
                    endPosition = (_layoutTotalWidth + availableWidth) / 2.0f;
                }
                else
                {
                    beginPosition = 0;
                    endPosition = availableWidth;
                }
            }
            else
            {
                // Scroll 0 shows the left end. Example: 2000 of content in a 500 panel at scroll
                // 0.5 gives begin 750 and end 1250.
                beginPosition = _scrollValue * (_layoutTotalWidth - availableWidth);
                endPosition = beginPosition + availableWidth;
            }
        }

        void UpdateHorizontalViewScrolling()
        {
            float availableWidth = _contentPanel.RectTransform.rect.width;

            UpdateHorizontalScrollbarLayout(availableWidth);

            CalculateHorizontalScrollBounds(availableWidth, out var beginPosition, out var endPosition);

            foreach (var row in _rows)
            {
                if (!row.IsVisible)
                {
                    row.IsClipped = MgListClippedStates.Fully;
                    continue;
                }

                // These flags say that a panel edge falls inside the row. Because the full-clip
                // test below uses strict comparisons, a row that only touches an edge counts as
                // partially clipped.
                bool endVisible = endPosition >= row.LayoutLeft && endPosition <= (row.LayoutLeft + row.LayoutWidth);
                bool beginVisible = beginPosition >= row.LayoutLeft && beginPosition <= (row.LayoutLeft + row.LayoutWidth);

                //If the item is not between the border or a border is within its rectangle, it is considered clipped
                // and the view is destroyed.
                if ((_scrollable
                     && (endPosition < row.LayoutLeft || beginPosition > (row.LayoutLeft + row.LayoutWidth))))
                {
                    // Outside both bounds
                    row.IsClipped = MgListClippedStates.Fully;
                }
                else if (_scrollable && (endVisible || beginVisible))
                {
                    // Within one of the bounds
                    row.IsClipped = MgListClippedStates.Partially;
                }
                else
                {
                    // Within both bounds
                    row.IsClipped = MgListClippedStates.None;
                }

                // Update the row's local transform so that it is correctly scrolled
                var offset = row.LayoutLeft - beginPosition;
                // Rows stretch to the panel's full height (anchors 0..1 on y) and are placed from
                // its left edge at LayoutLeft − beginPosition with their layout width. UpdateViews
                // applies these locals to the view.
                RectLocals locals = default;
                locals.AnchorMin.y = 0;
                locals.AnchorMax.y = 1;
                locals.SizeDelta.y = 0;
                locals.AnchoredPosition.y = 0;
                locals.SetRect(HorzAnchor.Left, HorzEdge.Left, offset, row.LayoutWidth);

                row.RectLocals = locals;
            }
        }

        void UpdateViews()
        {
            // The first pass releases the views of every fully clipped row before the second pass
            // requests new ones, so views freed this frame go back to their factory first.
            foreach (RowModel row in _rows)
            {
                if (row.IsClipped is MgListClippedStates.Fully && row.View != null)
                {
                    row.DetachView();
                }
            }

            foreach (RowModel row in _rows)
            {
                if (row.IsClipped != MgListClippedStates.Fully)
                {
                    if (row.View == null)
                    {
                        row.AttachView();
                    }

                    // Every row with a view gets its RectLocals re-applied on each call, not only
                    // newly attached ones.
                    row.View!.Root.RectTransform.SetLocals(row.RectLocals);
                }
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
                // The bar is parked at 1 (top), full size with its handle faded, when the content
                // fits or a fixed row count is at least the number of rows. Otherwise sizing
                // matches the horizontal bar.
                if (availableHeight >= _layoutTotalHeight || _fixedRowCount >= _rows.Count)
                {
                    _verticalScrollbar.Size = 1;
                    _verticalScrollbar.SetValueWithoutNotify(1f);

                    // Hide the handle if we are fully scrolled to be less confusing
                    _verticalScrollbar.targetGraphic?.CrossFadeAlpha(0, 0, true);
                }
                else
                {
                    _verticalScrollbar.Size = Mathf.Max(ScrollbarMinSize, availableHeight / _layoutTotalHeight);
                    _verticalScrollbar.SetValueWithoutNotify(_scrollValue);

                    _verticalScrollbar.targetGraphic?.CrossFadeAlpha(1f, 0, true);
                }
            }
        }

        void CalculateVerticalScrollBounds(float availableHeight, out float beginPosition, out float endPosition)
        {
            // beginPosition is the content y at the panel's top edge and endPosition the y at its
            // bottom. With 300 of content in a 500 panel, bottom alignment gives begin -200, so
            // the first row sits 200 below the top, and other layouts start at 0.
            if (availableHeight >= _layoutTotalHeight || !_scrollable)
            {
                if (_layout == MgListLayout.BottomAlignedVertical)
                {
                    beginPosition = -availableHeight + _layoutTotalHeight;
                    endPosition = _layoutTotalHeight;
                }
                else
                {
                    beginPosition = 0;
                    endPosition = availableHeight;
                }
            }
            else
            {
                // Scroll is inverted: 1 gives begin 0 (top) and 0 gives total minus available.
                // Example: 1200 of content, a 400 panel and scroll 0.25 give begin 600 and end
                // 1000.
                beginPosition = (1.0f - _scrollValue) * (_layoutTotalHeight - availableHeight);
                endPosition = beginPosition + availableHeight;
            }
        }

        void UpdateVerticalViewScrolling()
        {
            float availableHeight = _contentPanel.RectTransform.rect.height;

            UpdateVerticalScrollbarLayout(availableHeight);

            CalculateVerticalScrollBounds(availableHeight, out var beginPosition, out var endPosition);

            foreach (var row in _rows)
            {
                if (!row.IsVisible)
                {
                    row.IsClipped = MgListClippedStates.Fully;
                    continue;
                }

                var itemStartPosition = row.LayoutTop;
                var itemEndPosition = row.LayoutTop + row.LayoutHeight;

                var viewBottom = beginPosition;
                var viewTop = endPosition;

                // Despite its name, completelyAbove also covers rows entirely below the window.
                // Edges that only touch count as outside, so a row spanning 0..100 with begin 100
                // is fully clipped. Non-scrollable lists mark every visible row None.
                bool completelyAbove = itemEndPosition <= viewBottom || viewTop <= itemStartPosition;
                bool fullyWithinBounds = viewBottom <= itemStartPosition && itemEndPosition <= viewTop;

                if (_scrollable && completelyAbove)
                {
                    row.IsClipped = MgListClippedStates.Fully;
                }
                else if (_scrollable && !fullyWithinBounds)
                {
                    row.IsClipped = MgListClippedStates.Partially;
                }
                else
                {
                    row.IsClipped = MgListClippedStates.None;
                }

                // Update the row's local transform so that it is correctly scrolled
                var offset = row.LayoutTop - beginPosition;
                // Rows stretch across the panel width by default. Box flow then replaces the
                // horizontal placement with the cell's left offset and width.
                var left = row.LayoutLeft;
                RectLocals locals = default;
                locals.AnchorMin.x = 0;
                locals.AnchorMax.x = 1;
                locals.SizeDelta.x = 0;
                locals.AnchoredPosition.x = 0;
                locals.SetRect(VertAnchor.Top, VertEdge.Top, offset, row.LayoutHeight);

                if (IsBoxVerticalFlowLayout)
                {
                    locals.SetRect(HorzAnchor.Left, HorzEdge.Left, left, row.LayoutWidth);
                }

                row.RectLocals = locals;
            }
        }

        /// <summary>
        /// Animates toward a vertical pixel position measured from the content top. Example: 1000
        /// unseen, a 500 panel, scroll 1 and position 300 give a distance of -300 and a ratio of
        /// -0.6. The time is then 0.1 + 0.3 × 0.6 = 0.28 s, and the scroll eases from 1 to 0.7,
        /// whose begin is 300. It uses wall-clock DateTime, not Unity time.
        /// </summary>
        IEnumerator<bool> FocusListOnPosition(float position)
        {
            const float minTime = 0.1f;
            const float maxTime = 0.4f;

            float scrollDistance = UnseenHeight * (1.0f - _scrollValue) - position;
            float changeRatio = scrollDistance / _contentPanel.RectTransform.rect.height;
            float scrollTime = minTime + (maxTime - minTime) * (Mathf.Abs(changeRatio));

            scrollDistance /= UnseenHeight;

            var startTime = DateTime.Now;
            var endTime = startTime.AddSeconds(scrollTime);
            float startingScrollValue = _scrollValue;

            float previousValue = startingScrollValue;
            // The loop ends when the time is up, or when _scrollValue no longer equals the last
            // value set. That happens after a user scroll, or when SetScroll clamps a value
            // outside 0..1. The caller steps it, once per yielded true.
            while (DateTime.Now < endTime && previousValue == _scrollValue)
            {
                var time = (DateTime.Now - startTime).TotalSeconds;
                var lerped
                    = InterpolationHelper.Interpolate(
                        InterpolationTypes.EaseOut, InterpolationFunctions.Quad, time / scrollTime);
                float newValue = (float)(startingScrollValue + scrollDistance * (lerped));
                previousValue = newValue;

                SetScroll(newValue);
                SetDirty();

                yield return true;
            }
        }

        [Obsolete("This class is used for auto-converted prefabs Ui only")]
        public class RowViewLegacy : IMgListRowView
        {
            readonly IMgInputDispatcher _inputDispatcher;

            /// <summary>
            /// PopulateView assigns the tagged Root and Registry, the root is made interactable,
            /// and its input dispatcher then carries ForwardEventsTo. Label is looked up by name in
            /// the registry, and GetView always throws.
            /// </summary>
            public RowViewLegacy(IUiRegistry registry)
            {
                registry.PopulateView(this);
                Root.SetInteractable(true);
                _inputDispatcher = Root.GetComponent<IMgInputDispatcher>();
            }

            [UiTagRoot]
            public IMgControl Root  { get; private set; } = null!;
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; } = null!;
            public IMgText? Label => Registry.TryGet<IMgText>("txt_label");
            IMgListRowModel IMgListRowView.Model { get; set; } = null!;
            IMgControlEvents? IMgListRowView.ForwardEventsTo
            {
                get { return _inputDispatcher.ForwardEventsTo; }
                set { _inputDispatcher.ForwardEventsTo = value; }
            }
            public T GetView<T>() where T : UiView
            {
                throw new NotImplementedException("Prefabs not available with older UI views");
            }
        }

        public class RowView : IMgListRowView
        {
            /// <summary>
            /// Wraps a prefab UiView. The root control is taken from the view's object, asserted
            /// present and made interactable. The input dispatcher is looked up on first use of
            /// ForwardEventsTo. Registry always throws, and Label is non-null only when the view is
            /// an MgListRowView with a label.
            /// </summary>
            IMgControl? _root;
            IMgInputDispatcher? _inputDispatcher;
            readonly UiView _view;

            IMgListRowModel IMgListRowView.Model { get; set; } = null!;
            IMgControlEvents? IMgListRowView.ForwardEventsTo
            {
                get
                {
                    GetInputDispatcher();
                    return _inputDispatcher!.ForwardEventsTo;
                }
                set
                {
                    GetInputDispatcher();
                    _inputDispatcher!.ForwardEventsTo = value;
                }
            }

            public IMgControl Root
            {
                get
                {
                    Assert.IsNotNull(_root);
                    return _root!;
                }
                set
                {
                    _root = value;
                }
            }

            public IUiRegistry Registry
            {
                get { throw new NotImplementedException("Registry has been deprecated and is not available with prefab ui"); }
            }

            public IMgText? Label => (_view as MgListRowView)?.Label;

            public RowView(UiView view)
            {
                _view = view;
                _root = _view.GetComponent<IMgControl>();
                Assert.IsNotNull(_root, "Root on a MgList Row must have a control");
                _root.SetInteractable(true);
            }

            void GetInputDispatcher()
            {
                if (_inputDispatcher == null)
                {
                    _inputDispatcher = _root!.GetComponent<IMgInputDispatcher>();
                }
            }
            public T GetView<T>() where T : UiView
            {
                // Returns the wrapped view cast to T and throws InvalidCastException when its
                // runtime type is neither T nor derived from it.
                if (!typeof(T).IsAssignableFrom(_view.GetType()))
                {
                    throw new InvalidCastException(
                        $"Prefab root view has type '{_view.GetType()}', " +
                        $"which  cannot be cast to requested type '{typeof(T)}'");
                }

                return (T)_view;
            }
        }

        /// <summary>
        /// Per-row state owned by one MgList: tags, visibility, selection, layout rectangle,
        /// clipping and the currently attached view. The owner's layout and UpdateViews read and
        /// write these fields, and the row calls back into the owner's private streams and dirty
        /// flags.
        /// </summary>
        internal class RowModel : IMgListRowModel, IDisposableCollector
        {
            readonly MgList _owner;
            readonly MgControlEvents _controlEvents;
            readonly Subject<bool> _isSelectedStream = new Subject<bool>();
            readonly Subject<IMgListRowModel> _viewAttachedStream = new Subject<IMgListRowModel>();
            readonly Subject<IMgListRowModel> _viewDetachedStream = new Subject<IMgListRowModel>();
            readonly CompositeDisposable _disposables = new CompositeDisposable();

            int _index;
            bool _isVisible;
            bool _isSelected;
            bool _isInteractable;
            float? _overrideLayoutHeight;
            MgListClippedStates _isClipped;
            IMgListRowViewFactory? _viewPopulator;
            CompositeDisposable? _viewDisposables;

            public RowModel(object? tag, MgList owner, int index)
            {
                _controlEvents = new MgControlEvents(this);
                // The tag passed to AddRow or InsertRow becomes the row's main tag. SetDefaults
                // then makes the row visible and interactable but fully clipped, so no view is
                // spawned before a layout pass has given it RectLocals.
                Tags.MainTag = tag;

                _owner = owner;
                _index = index;
                SetDefaults();
            }

            public Rect Layout
            {
                get { return new Rect(LayoutLeft, LayoutTop, LayoutWidth, LayoutHeight); }
            }

            public float LayoutLeft { get; set; }
            public float LayoutTop { get; set; }
            public float LayoutWidth { get; set; }
            public float LayoutHeight { get; set; }
            public IMgListRowView? View { get; set; }
            public RectLocals RectLocals { get; set; }
            public MgList Owner
            {
                get { return _owner; }
            }

            public IMgControlEvents Events
            {
                get { return _controlEvents; }
            }

            public CompositeDisposable ViewDisposables
            {
                // Created on first use and cleared on every DetachView, so subscriptions tied to
                // one view end with it while the collection stays reusable. Dispose disposes it
                // for good.
                get { return _viewDisposables ?? (_viewDisposables = new CompositeDisposable()); }
            }

            public MgTags Tags { get; } = new MgTags();

            public int Index
            {
                get { return _index; }
                set { _index = value; }
            }

            public IObservableRx<bool> IsSelectedChangedStream
            {
                get { return _isSelectedStream; }
            }

            public IObservableRx<IMgListRowModel> ViewAttachedStream
            {
                get { return _viewAttachedStream; }
            }

            public IObservableRx<IMgListRowModel> ViewDetachedStream
            {
                get { return _viewDetachedStream; }
            }

            public bool IsVisible
            {
                get { return _isVisible; }
                set
                {
                    // A change makes the owner lay out again. Rows that become hidden take no
                    // space and are marked fully clipped, so their view is released.
                    if (_isVisible != value)
                    {
                        _isVisible = value;
                        _owner.SetDirty();
                    }
                }
            }

            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    // Only a real change fires the stream. Selection does not request a relayout.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        _isSelectedStream.OnNext(value);
                    }
                }
            }

            public MgListClippedStates IsClipped
            {
                get { return _isClipped; }
                set { _isClipped = value; }
            }

            public bool IsInteractable
            {
                get { return _isInteractable; }
                set
                {
                    if (_isInteractable != value)
                    {
                        _isInteractable = value;
                        _owner.SetDirty();
                    }
                }
            }

            public IMgListRowViewFactory ViewFactory
            {
                get
                {
                    // Use override if available
                    if (_viewPopulator != null)
                    {
                        return _viewPopulator;
                    }

                    if (_owner.RowViewFactory == null)
                    {
                        throw Assert.CreateException(
                            "Missing row view populator in " + GetType().Name + " '"
                            + _owner.transform.GetFullTransformPath() + "'");
                    }

                    return _owner.RowViewFactory;
                }
                set
                {
                    // The owner is marked dirty so the new factory's row sizes are used in the
                    // next layout.
                    _viewPopulator = value;
                    _owner.SetDirty();
                }
            }

            public float? OverrideLayoutHeight
            {
                get { return _overrideLayoutHeight; }
                set
                {
                    // Every assignment requests a relayout. The override is ignored in vertical
                    // layouts while FixedRowCount is positive.
                    _overrideLayoutHeight = value;
                    _owner.SetDirty();
                }
            }

            IMgList IMgListRowModel.Owner
            {
                get { return Owner; }
            }

            IMgListRowView? IMgListRowModel.View
            {
                get { return View; }
            }

            public void ScrollToCenter()
            {
                if (_owner.IsVerticalLayout || _owner.IsBoxVerticalFlowLayout)
                {
                    // Vertical scroll is inverted, so the row's top is turned into 1 − top / total
                    // height. Example: a top of 250 in 1000 of content gives 0.75.
                    _owner.SetScroll(Mathf.Clamp01(1.0f - Layout.y / _owner._layoutTotalHeight));
                }
                else if (_owner.IsHorizontalLayout)
                {
                    // Horizontal scroll is not inverted, so x / width is used directly, and a
                    // row near the left gives a value near 0.
                    _owner.SetScroll(Mathf.Clamp01(Layout.x / _owner._layoutTotalWidth));
                }
            }

            public void AttachView()
            {
                // Attaching twice is asserted against. The view must come from the factory already
                // parented to the owner's content panel.
                Assert.IsNull(View);

                View = ViewFactory.SpawnRowView();

                Assert.IsEqual(View.Root.transform.parent, _owner.ContentPanel.transform);

                View.Model = this;
                // Input on the view is forwarded to this row's events. The owner's attach stream
                // fires before the row's own stream.
                View.ForwardEventsTo = _controlEvents;

                _owner._viewAttachedStream.OnNext(this);
                _viewAttachedStream.OnNext(this);
            }

            public void DetachView()
            {
                Assert.IsNotNull(View);

                // Subscriptions tied to the view end first. Both detach streams fire while View is
                // still set, so subscribers can still reach it, and the row's stream fires before
                // the owner's.
                _viewDisposables?.Clear();

                _viewDetachedStream.OnNext(this);
                _owner._viewDetachedStream.OnNext(this);

                var view = View!;
                View!.ForwardEventsTo = null;
                View.Model = null!;
                View = null;

                // The view goes back through the current ViewFactory after its model and
                // forwarding have been cleared.
                ViewFactory.DespawnRowView(view);
            }

            public void Dispose()
            {
                // Releases any view, then every disposable, then removes the row from the owner.
                // Removal only flags the indices, so remaining rows keep stale numbers until the
                // next Update. Subscribers to RowRemovedStream see the row after it has left Rows.
                if (View != null)
                {
                    DetachView();
                }

                _viewDisposables?.Dispose();
                _disposables.Dispose();

                _owner._rows.RemoveWithConfirm(this);

                _owner._rowRemovedStream.OnNext(this);
                _owner.SetRowIndicesDirty();
                _owner.MarkSortDirty();
                _owner.SetDirty();
            }

            public void AddDisposable(IDisposable disposable)
            {
                // These disposables live until the row is disposed. Unlike ViewDisposables, they
                // survive a view being detached.
                _disposables.Add(disposable);
            }

            void SetDefaults()
            {
                _isClipped = MgListClippedStates.Fully;
                _isVisible = true;
                _isInteractable = true;
            }
        }
    }
}
