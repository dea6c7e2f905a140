/*
 * Implements a scrolling tree list control. Pooled row models form a tree under a hidden root row,
 * and each row borrows a view from a row view factory only while it falls inside the visible
 * window. Changes to rows, expansion, visibility or scroll call SetDirty, which queues a layout
 * rebuild. During the top-down vertical layout pass the list gives each visible row under expanded
 * parents a top, height and indent, sizes the scrollbar, and marks rows outside the scroll window
 * as clipped. Update then detaches views from clipped rows and attaches views to unclipped ones
 * once per frame, publishing each change on the attach and detach streams. Initialize must run
 * before Update, because it creates the root row and hooks the drag, wheel and scrollbar input
 * that move the scroll value.
 */
using ModestTree.Dalrelor.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [DisallowMultipleComponent]
    [AddComponentMenu("MGUI/Mg Tree List", 32)]
    public class MgTreeList : MgControl, IMgTreeList, IMgCanvasElement
    {
        const string RowTagName = "MgTreeListRow";

        /// <summary>
        /// Horizontal offset added per tree depth level, so a grandchild of a top-level row sits 30
        /// units in from the left.
        /// </summary>
        const float LayoutIndent = 15;
        /// <summary>
        /// Pixels scrolled per unit of mouse wheel delta, used by OnContentPanelMouseWheel.
        /// </summary>
        const float ScrollSpeed = 100f;

        string _name;
        bool _hasInitialized;
        /// <summary>
        /// Sum of the heights of all rows that received layout in the last UpdateViewLayout pass,
        /// used for scroll ranges and scrollbar size.
        /// </summary>
        float _layoutTotalHeight;
        /// <summary>
        /// Runs from 0 to 1, where 1 shows the top of the content and 0 the bottom, because
        /// CalculateScrollBounds starts the window at (1 - value) times the overflow height.
        /// </summary>
        float _scrollValue;
        IUiBuilder _uiBuilder;

        /// <summary>
        /// Fires when a row gets a view in UpdateViews, so listeners can customize the freshly
        /// attached view.
        /// </summary>
        readonly Subject<IMgTreeListRowModel>
            _viewAttachedStream = new Subject<IMgTreeListRowModel>();

        /// <summary>
        /// Fires after a row's view is returned to the factory, either because the row was clipped
        /// or because the row was despawned.
        /// </summary>
        readonly Subject<IMgTreeListRowModel>
            _viewDetachedStream = new Subject<IMgTreeListRowModel>();

        readonly Subject<IMgTreeListRowModel>
            _rowAddedStream = new Subject<IMgTreeListRowModel>();

        readonly Subject<IMgTreeListRowModel>
            _rowRemovedStream = new Subject<IMgTreeListRowModel>();

        /// <summary>
        /// Holds every spawned row that has a parent, so the hidden root row is never in it. Rows
        /// add and remove themselves in RowModel.OnSpawned and OnDespawned.
        /// </summary>
        readonly HashSet<MgTreeList.RowModel> _rows
            = new HashSet<MgTreeList.RowModel>();

        ////////////////
        // Unity Inspector Properties
        ////////////////
        [SerializeField, InjectOptional]
        IMgControl _contentPanel;

        /// <summary>
        /// Optional. When present, its ValueChanged drives the scroll value and its size and value
        /// are kept in sync during layout.
        /// </summary>
        [SerializeField, InjectOptional]
        MgScrollbar _scrollbar;

        [SerializeField]
        GameObject _rowViewTemplate;

        /// <summary>
        /// Built from the template by UpdateRowViewFactory once Initialize has supplied the UI
        /// builder, or assigned directly. Rows without their own factory fall back to this one.
        /// </summary>
        IMgTreeListRowViewFactory _rowViewFactory;

        [SerializeField]
        bool _scrollOnDrag = true;

        [SerializeField]
        bool _scrollOnSelection = true;

        [SerializeField]
        bool _autoHideScrollbar = false;
        ///////////////
        // public properties
        ///////////////
        public string Name
        {
            // NOTE: Don't forward to GameObject.name,
            // That is too easy to modify accidentally (for example, when renaming our directory)
            get { return _name; }
        }

        public virtual int LayoutPriority
        {
            get { return 0; }
        }

        System.Comparison<IMgTreeListRowModel> _globalSortFunction;

        public System.Comparison<IMgTreeListRowModel> SortFunction
        {
            get { return _globalSortFunction; }
            set { _globalSortFunction = value; }
        }

        public float ScrollValue
        {
            get { return _scrollValue; }
        }


        /// <summary>
        /// The getter returns the raw value. The setter clamps first, so 1.5 becomes 1, the top of
        /// the content.
        /// </summary>
        public float NormalizedScrollValue
        {
            get { return _scrollValue; }
            set
            {
                SetScroll(Mathf.Clamp01(value));
            }
        }

        /// <summary>
        /// Converts between the 0..1 value and pixels of overflow. With content 400 high in a 100
        /// high panel, a scroll of 0.5 maps to 150 pixels, and setting 150 maps back to 0.5.
        /// </summary>
        public float PixelScrollValue
        {
            get
            {
                float availableRange =
                    _layoutTotalHeight - _contentPanel.RectTransform.rect.height;
                return _scrollValue * availableRange;
            }
            set
            {
                float availableRange =
                    _layoutTotalHeight - _contentPanel.RectTransform.rect.height;
                // When the content exactly fills the panel there is no range to divide by, so the
                // scroll resets to 0.
                if (availableRange == 0f)
                {
                    SetScroll(0f);
                    return;
                }
                SetScroll(Mathf.Clamp01(value / availableRange));
            }
        }

        public bool ScrollOnDrag
        {
            get { return _scrollOnDrag; }
            set { _scrollOnDrag = value; }
        }

        public bool ScrollOnSelection
        {
            get { return _scrollOnSelection; }
            set { _scrollOnSelection = value; }
        }

        public bool AutoHideScrollbar
        {
            get { return _autoHideScrollbar; }
            set { _autoHideScrollbar = value; }
        }

        /// <summary>
        /// Created in Initialize and disposed in OnDestroy. It never gets a view or layout itself,
        /// and its children are the top-level rows.
        /// </summary>
        MgTreeList.RowModel _rootRow;

        public IMgTreeListRowModel RootRow
        {
            get
            {
                Assert.IsNotNull(_rootRow);
                return _rootRow;
            }
        }

        public IMgScrollbar Scrollbar
        {
            get { return _scrollbar; }
            set { _scrollbar = (MgScrollbar)value; }
        }

        public IMgControl ContentPanel
        {
            get { return _contentPanel; }
            set { _contentPanel = value; }
        }

        public float LayoutTotalHeight
        {
            get { return _layoutTotalHeight; }
        }

        /// <summary>
        /// Rebuilds the factory on assignment. UpdateRowViewFactory asserts that no factory exists
        /// yet, so this can only succeed before a factory has been built or assigned.
        /// </summary>
        public GameObject RowViewTemplate
        {
            get { return _rowViewTemplate; }
            set
            {
                Assert.IsNotNull(value);
                _rowViewTemplate = value;
                UpdateRowViewFactory();
            }
        }

        public IMgTreeListRowViewFactory RowViewFactory
        {
            get { return _rowViewFactory; }
            set { _rowViewFactory = value; }
        }

        public IObservableRx<IMgTreeListRowModel> RowRemovedStream
        {
            get
            {
                return _rowRemovedStream;
            }
        }

        public IObservableRx<IMgTreeListRowModel> RowAddedStream
        {
            get
            {
                return _rowAddedStream;
            }
        }

        public IObservableRx<IMgTreeListRowModel> ViewAttachedStream
        {
            get { return _viewAttachedStream; }
        }

        public IObservableRx<IMgTreeListRowModel> ViewDetachedStream
        {
            get { return _viewDetachedStream; }
        }

        public IEnumerable<IMgTreeListRowModel> Rows
        {
            get { return _rows; }
        }

        /// <summary>
        /// Injected by Zenject and required before Update, which asserts _hasInitialized.
        /// </summary>
        [Inject]
        public void Initialize(IUiBuilder uiBuilder)
        {
            // Must be stored before UpdateRowViewFactory, which returns without building anything
            // while the builder is null.
            _uiBuilder = uiBuilder;

            UpdateRowViewFactory();

            if (_contentPanel == null)
            {
                throw Assert.CreateException(
                    "ContentPanel missing from {0} '{1}'", GetType().Name, name);
            }

            _name = base.name;

            // The root row has no parent, so it is not added to _rows and raises no RowAdded
            // event.
            _rootRow = RowModel.Pool.Spawn((RowModel)null, null, this);

            if (_scrollbar != null)
            {
                _scrollbar.ValueChanged += OnScrollBarChanged;
            }

            // Each subscription is bound to the content panel's lifetime through AddTo, so it ends
            // when the panel does.
            _contentPanel.Events.DragSourceStart.Subscribe(OnDragSourceStart)
                .AddTo(_contentPanel);

            _contentPanel.Events.DragSourceTick.Subscribe(OnContentPanelDragTick)
                .AddTo(_contentPanel);

            _contentPanel.Events.ScrollEvent.Subscribe(OnContentPanelMouseWheel)
                .AddTo(_contentPanel);

            _hasInitialized = true;
        }

        /// <summary>
        /// Does not clamp, so callers pass values already in 0..1.
        /// </summary>
        public void SetScroll(float value)
        {
            // NOTE: This is here since sometimes users of this class want to listen
            // to the ValueChanged callback which fires when the scrollbar is changed
            // This is confusing when the change is actually being caused by SetScroll
            // so just set the value to without notify
            SetScrollInternal(value);
            // The scrollbar is updated without notification so OnScrollBarChanged does not run a
            // second time for this change.
            _scrollbar?.SetValueWithoutNotify(_scrollValue);
        }

        /// <summary>
        /// Disposing each child despawns its whole subtree, and each despawn removes the row from
        /// _rows, which the assertion then confirms is empty.
        /// </summary>
        public void ClearRows()
        {
            _rootRow.ClearChildren();

            Assert.That(_rows.Count == 0);
        }

        /// <summary>
        /// Nested rows are visited once for themselves and again through every ancestor. The
        /// IsExpanded setter ignores unchanged values, so the repeats cost no extra events. The
        /// root row's own flag is not changed.
        /// </summary>
        public void ExpandAllRows()
        {
            foreach (var row in _rows)
            {
                foreach (var childRow in row.GetAllDescendantsAndSelf())
                {
                    childRow.IsExpanded = true;
                }
            }
        }

        public void CollapseAllRows()
        {
            foreach (var row in _rows)
            {
                foreach (var childRow in row.GetAllDescendantsAndSelf())
                {
                    childRow.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Does nothing while the component is inactive. Otherwise it queues this transform, and
        /// the scrollbar's transform when present, for a layout rebuild that eventually reaches
        /// Rebuild.
        /// </summary>
        public void SetDirty()
        {
            if (!IsActive())
            {
                return;
            }

            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);

            if (_scrollbar != null && _scrollbar.transform != null)
            {
                MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(
                    _scrollbar.transform);
            }
        }

        /// <summary>
        /// Estimates the scroll area as the number of rows reachable through expanded parents times
        /// the focus row's height, then adjusts the scroll only when the row lies outside the
        /// current window.
        /// </summary>
        public void ScrollTo(IMgTreeListRowModel focusRow)
        {
            // The pooled list is returned right after counting. Only its count is used below.
            var exposedRows = ListPool<IMgTreeListRowModel>.Instance.Spawn();
            foreach (var row in _rootRow.Children)
            {
                GetExposedRowsRecursivly(row, exposedRows);
            }

            float rowHeight = focusRow.ViewFactory.GetRowViewHeight();

            float viewHeight = ContentPanel.RectTransform.rect.height;
            float totalScrollArea = exposedRows.Count * rowHeight;
            ListPool<IMgTreeListRowModel>.Instance.Despawn(exposedRows);

            // viewBottom is the window start in layout coordinates, where LayoutTop grows
            // downward. With total 400, view 100 and scroll 0.5 it is 150, and viewTop is 250.
            float viewBottom = (1 - ScrollValue) * (totalScrollArea - viewHeight);
            float viewTop = viewBottom + viewHeight;

            // Handles content shorter than the view. With total 60, view 100 and scroll 1, the
            // window 0..100 shifts to -40..60, and the clamps below make it 0..60.
            if (viewTop > totalScrollArea)
            {
                viewBottom -= viewTop - totalScrollArea;
                viewTop -= viewTop - totalScrollArea;
            }

            viewTop = Mathf.Clamp(viewTop, 0, totalScrollArea);
            viewBottom = Mathf.Clamp(viewBottom, 0, totalScrollArea);

            // Note: we might have floating point error when comparing actual values?
            if (focusRow.LayoutTop + rowHeight > viewTop)
            {
                // This scrolls so the row's bottom edge meets the bottom of the view. For example,
                // with 20 rows of 20 (total 400), a view of 100 and scroll 1, a row at 200 gives 1
                // - (220 - 100) / (400 - 100) = 0.6, so the window becomes 120..220.
                SetScroll(Mathf.Clamp01(1
                    - (focusRow.LayoutTop + rowHeight - viewHeight) / (totalScrollArea - viewHeight)));
            }

            // Scrolls up when the row starts above the window. With total 400 and view 100 at
            // scroll 0.5 (window 150..250), a row at 40 gives scroll 1 - 40/400 = 0.9, and the
            // window becomes 30..130.
            if (focusRow.LayoutTop < viewBottom)
            {
                SetScroll(Mathf.Clamp01(1 - focusRow.LayoutTop / totalScrollArea));
            }
        }

        ////////////////
        // Unity events
        ////////////////

        public void Update()
        {
            // View attachment depends on the root row and factory set up in Initialize.
            Assert.That(_hasInitialized, "MgTreeList was not initialized");

            UpdateViews();
        }

        /// <summary>
        /// Registers directly as well, so the rebuild is queued without depending on the IsActive
        /// check inside SetDirty.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
        }

        protected override void OnDisable()
        {
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
            base.OnDisable();
        }

        /// <summary>
        /// Runs after Update so the visibility check reads the total height from the latest
        /// rebuild.
        /// </summary>
        protected virtual void LateUpdate()
        {
            UpdateScrollBarsVisiblity();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetDirty();
        }

        /// <summary>
        /// Rows are cleared before the root is disposed, so each row's view is detached and
        /// RowRemoved fires while the owner is still alive.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_rootRow != null)
            {
                ClearRows();
                _rootRow.Dispose();
                _rootRow = null;
            }

            if (_scrollbar != null)
            {
                _scrollbar.ValueChanged -= OnScrollBarChanged;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Only middle-button drags that no child has already used are considered, and they are
        /// claimed only when drag scrolling is enabled.
        /// </summary>
        void OnDragSourceStart(IMgDragStartArgs args)
        {
            // If one of our children uses the event, then don't handle it here
            if (args.IsUsed || args.Button != MouseButtons.Middle)
            {
                return;
            }

            if (_scrollOnDrag)
            {
                args.Use();
            }
        }

        void OnContentPanelDragTick(IMgDragTickArgs args)
        {
            if (!_scrollOnDrag)
            {
                return;
            }

            var delta = args.DragDelta;
            // A larger pixel value moves toward the top, so subtracting the vertical drag delta
            // makes the content follow the pointer.
            PixelScrollValue -= delta.y;
        }

        void OnContentPanelMouseWheel(IMgScrollArgs args)
        {
            args.Use();

            // Keeps the direction of the vertical component but scales by the full delta length. A
            // delta of (0, 1) adds 100 pixels, which scrolls toward the top.
            PixelScrollValue += Mathf.Sign(args.ScrollDelta.y)
                * args.ScrollDelta.magnitude * ScrollSpeed;
        }

        /// <summary>
        /// The scrollbar already holds this value, so only the internal value and the dirty flag
        /// are updated.
        /// </summary>
        void OnScrollBarChanged(float value)
        {
            SetScrollInternal(value);
        }

        void SetScrollInternal(float value)
        {
            _scrollValue = value;
            SetDirty();
        }

        void IMgCanvasElement.LayoutComplete()
        {
        }

        /// <summary>
        /// Layout runs only in the top-down vertical phase. UpdateViewLayout comes first because
        /// the scroll bounds need the new total height.
        /// </summary>
        void IMgCanvasElement.Rebuild(MgCanvasUpdate executing)
        {
            if (executing == MgCanvasUpdate.LayoutTopDownVertical)
            {
                UpdateViewLayout();
                UpdateViewScrolling();
            }
        }

        /// <summary>
        /// Top-level rows start at indent 0 and position 0. With three visible, collapsed rows 20
        /// high, they get tops 0, 20 and 40, and the total height becomes 60.
        /// </summary>
        void UpdateViewLayout()
        {
            _layoutTotalHeight = 0;

            // The root's children are sorted here because the root row itself is never laid out
            // through RowModel.UpdateViewLayout.
            _rootRow.SortChildrenIfNecessary();

            foreach (var row in _rootRow.Children)
            {
                row.UpdateViewLayout(0, ref _layoutTotalHeight);
            }
        }

        void UpdateScrollbarLayout(float availableHeight)
        {
            if (_scrollbar != null)
            {
                // When everything fits, the thumb fills the bar, sits at the top value 1, and its
                // graphic is faded out instantly.
                if (availableHeight >= _layoutTotalHeight)
                {
                    // Deactivate scrolling
                    _scrollbar.Size = 1;
                    _scrollbar.SetValueWithoutNotify(1);
                    _scrollbar.targetGraphic.CrossFadeAlpha(0, 0, true);
                }
                else
                {
                    // Update scrollbar size and offset
                    _scrollbar.Size = availableHeight / _layoutTotalHeight;
                    // The thumb size is the visible fraction, so a 100 high panel over 400 of
                    // content gives 0.25.
                    _scrollbar.SetValueWithoutNotify(_scrollValue);
                    _scrollbar.targetGraphic.CrossFadeAlpha(1, 0, true);
                }
            }
        }

        void UpdateRowViewFactory()
        {
            if (_uiBuilder == null)
            {
                // Initialize has not been called yet
                return;
            }

            // The factory is built at most once. A second call after a factory exists fails this
            // assertion.
            Assert.IsNull(_rowViewFactory);

            if (_rowViewTemplate != null)
            {
                var uiPrefabFactory = new UiFactoryPrefab(_uiBuilder, _rowViewTemplate);
                _rowViewFactory = new MgTreeListRowViewFactory(this, uiPrefabFactory);
            }
        }

        void UpdateScrollBarsVisiblity()
        {
            // The content panel & scroll bars are sometimes destroyed explicitly before
            // destruction of this widget
            if (_scrollbar == null || _contentPanel == null)
            {
                return;
            }

            // Hides the bar only when auto-hide is on and the content is strictly shorter than the
            // panel.
            bool hideBars = AutoHideScrollbar && _layoutTotalHeight < _contentPanel.RectTransform.rect.height;
            _scrollbar.gameObject.SetActive(!hideBars);
        }

        void CalculateScrollBounds(
            float availableHeight, out float beginPosition, out float endPosition)
        {
            if (availableHeight >= _layoutTotalHeight)
            {
                // Don't scroll when we don't have enough height to fit everything
                // Not sure why unity chose to design their lists this way (other than laziness)
                // But that is documented behavior (ie. impossible to scroll unless
                // the bar gets smaller)
                // I prefer allowing a list to scroll until the last item appears to be
                // at the very bottom of the view (I think that is more flexible)

                beginPosition = 0;
                endPosition = availableHeight;
            }
            else
            {
                // With content 400 high, a panel 100 high and scroll 0.25, the window runs from
                // 0.75 * 300 = 225 to 325.
                beginPosition = (1 - _scrollValue)
                    * (_layoutTotalHeight - availableHeight);

                endPosition = beginPosition + availableHeight;
            }
        }

        void UpdateViewScrolling()
        {
            float availableHeight = _contentPanel.RectTransform.rect.height;

            // Refreshes the scrollbar before computing bounds. Both read the same total height and
            // panel height.
            UpdateScrollbarLayout(availableHeight);

            float beginPosition;
            float endPosition;
            CalculateScrollBounds(availableHeight, out beginPosition, out endPosition);

            UpdateRowLayoutAndIsVisible(beginPosition, endPosition);
        }

        /// <summary>
        /// Only computes clip state and target rects. The views themselves are changed later in
        /// UpdateViews.
        /// </summary>
        void UpdateRowLayoutAndIsVisible(float beginPosition, float endPosition)
        {
            // Populate cache of visible rows
            // Note that we don't actually attach the views yet
            // That happens in the update loop so that we only
            // attach the views once per update loop, to avoid doing
            // perf-costly operations such as adding ui controls multiple times
            // per loop, as well as de-allocations (eg. calls to UniRx.Dispose)
            foreach (var row in _rows)
            {
                if (row.HasLayout)
                {
                    // HasLayout is set only for rows whose visible flag was on during layout, so
                    // this holds unless visibility changed after the last layout.
                    Assert.That(row.IsVisible);

                    // A row is clipped only when it lies wholly outside the window. With a window
                    // of 225..325, a row at 210 that is 20 high still counts as shown, and so does
                    // a row that only touches an edge.
                    row.IsClipped = endPosition < row.LayoutTop
                        || beginPosition > row.LayoutTop + row.LayoutHeight;

                    // The row's offset from the window start. A row at 250 with the window
                    // starting at 225 is placed 25 below the top of the panel.
                    float layoutLeft = row.LayoutTop - beginPosition;

                    // Horizontally the row stretches across the panel and is shifted and narrowed
                    // by its indent. Vertically it is placed by offset and height through SetRect.
                    var rectLocals = new RectLocals()
                    {
                        AnchorMin = { x = 0 },
                        AnchorMax = { x = 1 },
                        // Make sure to set both SizeDelta and AnchoredPosition since
                        // the anchor is not at the top left corner
                        SizeDelta = { x = -row.LayoutLeft },
                        AnchoredPosition = { x = row.LayoutLeft },
                    };
                    rectLocals.SetRect(
                        VertAnchor.Top, VertEdge.Bottom, layoutLeft, row.LayoutHeight);
                    row.RectLocals = rectLocals;
                }
                else
                {
                    // When a row is not expanded it does not have layout
                    row.IsClipped = true;
                    // Clearing RectLocals is why UpdateViews reads RectLocals.Value only for
                    // unclipped rows.
                    row.RectLocals = null;
                }
            }
        }

        /// <summary>
        /// Adds the row itself, then its descendants only while each parent is expanded. Visibility
        /// flags are not checked.
        /// </summary>
        void GetExposedRowsRecursivly(
            IMgTreeListRowModel parent, List<IMgTreeListRowModel> exposedRows)
        {
            exposedRows.Add(parent);

            if (parent.IsExpanded)
            {
                foreach (var child in parent.Children)
                {
                    GetExposedRowsRecursivly(child, exposedRows);
                }
            }
        }

        /// <summary>
        /// Detaches run in a separate pass before any attach, so views released this frame go back
        /// to the factory before new ones are requested.
        /// </summary>
        void UpdateViews()
        {
            foreach (var row in _rows)
            {
                if (row.IsClipped && row.View != null)
                {
                    row.DetachView();
                    _viewDetachedStream.OnNext(row);
                }
            }

            foreach (var row in _rows)
            {
                if (!row.IsClipped)
                {
                    if (row.View == null)
                    {
                        row.AttachView();
                        _viewAttachedStream.OnNext(row);
                    }

                    // Unclipped rows always have RectLocals, because IsClipped becomes false only
                    // in the branch that also assigns RectLocals.
                    row.View.Root.RectTransform.SetLocals(row.RectLocals.Value);
                }
            }
        }

        /// <summary>
        /// A row view built from a prefab. Its tagged properties are filled from the UI registry,
        /// and its input is forwarded to the row model's events.
        /// </summary>
        public class RowView : IMgTreeListRowView, IMgTooltipProvider
        {
            IMgControl IMgTreeListRowView.Root
            {
                get { return Root; }
            }
            public IMgTreeListRowModel Model
            {
                get;
                set;
            }
            public string Tooltip
            {
                get; set;
            }

            // These events are forwared to those given by the MgList which
            // allows either RowView or MgList to be used uniformly)
            public IMgControlEvents ForwardEventsTo
            {
                get
                {
                    return _inputDispatcher.ForwardEventsTo;
                }
                set
                {
                    _inputDispatcher.ForwardEventsTo = value;
                }
            }

            [UiTagRoot]
            public IMgControl Root
            {
                get; private set;
            }

            [UiTagRegistry]
            public IUiRegistry Registry
            {
                get; private set;
            }

            [UiTag("txt_Label")]
            public IMgText Label
            {
                get; private set;
            }

            [UiTag("img_IconButton")]
            public IMgControl ExpandIconControl
            {
                get;
                private set;
            }

            [UiTag("img_Icon")]
            public IMgImage ExpandIconImage
            {
                get; private set;
            }

            [UiTag("clrs_SelectedColors", IsOptional = true)]
            public ColorBlock SelectedColors
            {
                get; private set;
            }

            [UiTag("clrs_UnselectedColors", IsOptional = true)]
            public ColorBlock UnselectedColors
            {
                get; private set;
            }

            [UiTag("spr_Expanded")]
            public Sprite ExpandedSprite
            {
                get; private set;
            }

            [UiTag("spr_Collapsed")]
            public Sprite CollapsedSprite
            {
                get; private set;
            }

            [UiTag("spr_Leaf")]
            public Sprite LeafSprite
            {
                get; private set;
            }

            readonly IMgInputDispatcher _inputDispatcher;
            readonly ColorBlock _initialColors;

            public RowView(IUiRegistry registry)
            {
                // Fills every property marked with a UI tag. The untagged members are set
                // afterward from those results.
                registry.PopulateView(this);

                _inputDispatcher = Root.GetComponent<IMgInputDispatcher>();

                // The button's colors from the prefab are cached so UpdateColors can fall back to
                // them and OnViewDetached can restore them before the view is reused.
                if (Root is IMgButton button)
                {
                    _initialColors = button.colors;
                }
            }

            /// <summary>
            /// Called from RowModel.AttachView after Model is set. The subscriptions go into the
            /// model's ViewDisposables, which DetachView clears.
            /// </summary>
            internal void OnViewAttached()
            {
                Assert.IsNotNull(Model);

                // Left-button presses on the expand icon are marked used, so the row underneath
                // does not also act on them.
                ExpandIconControl.Events.PointerDown
                    .LeftButton().Use()
                    .Subscribe()
                    .AddTo(Model.ViewDisposables);

                ExpandIconControl.Events.PointerClick
                    .LeftButton()
                    .Subscribe(OnExpandIconClicked)
                    .AddTo(Model.ViewDisposables);
            }

            /// <summary>
            /// Restores the prefab colors so a reused view does not keep the last row's selection
            /// colors.
            /// </summary>
            internal void OnViewDetached()
            {
                if (Root is IMgButton button)
                {
                    button.colors = _initialColors;
                }
            }

            /// <summary>
            /// Refreshes colors, label and expand icon from the model. It is called on attach and
            /// whenever the model's selection, expansion, children or child visibility change.
            /// </summary>
            internal void UpdateViewState()
            {
                Assert.IsNotNull(Model);

                UpdateColors();
                UpdateLabel();
                UpdateExpandedIcon();
            }

            /// <summary>
            /// A click toggles this row. With Alt held, the new state is also applied to every
            /// descendant.
            /// </summary>
            void OnExpandIconClicked(IMgPointerClickArgs args)
            {
                if (Model == null)
                {
                    return;
                }

                Model.IsExpanded = !Model.IsExpanded;

                if (args.IsAltDown)
                {
                    Model.SetChildrenExpandedState(Model.IsExpanded);
                }
            }

            /// <summary>
            /// Only string main tags are shown. Any other tag leaves the label unchanged.
            /// </summary>
            void UpdateLabel()
            {
                if (Model.Tags.MainTag is string strTag)
                {
                    Label.Text = strTag;
                }
            }

            void UpdateColors()
            {
                ColorBlock colors;

                // Selected colors apply only if the template provides them. If not, a selected row
                // uses the unselected colors when given, and the cached prefab colors otherwise.
                if (Model.IsSelected && SelectedColors != default)
                {
                    colors = SelectedColors;
                }
                else if (UnselectedColors != default)
                {
                    colors = UnselectedColors;
                }
                else
                {
                    // If colors not given in the template, use the provided defaults
                    colors = _initialColors;
                }

                if (Root is IMgButton button)
                {
                    button.colors = colors;
                }
            }

            /// <summary>
            /// Rows whose children are all hidden get the leaf sprite, just like rows with no
            /// children.
            /// </summary>
            void UpdateExpandedIcon()
            {
                Sprite sprite;

                if (HasVisibleChildren())
                {
                    sprite = Model.IsExpanded ? ExpandedSprite : CollapsedSprite;
                }
                else
                {
                    sprite = LeafSprite;
                }

                ExpandIconImage.Sprite = sprite;
            }

            bool HasVisibleChildren()
            {
                for (int i = 0; i < Model.Children.Count; i++)
                {
                    if (Model.Children[i].IsVisible)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A pooled tree node. Instances are reused through Pool, so all state is reset in
        /// SetDefaults, and the readonly collections and streams persist across spawns.
        /// </summary>
        internal class RowModel : IMgTreeListRowModel, IDisposableCollector
        {
            /// <summary>
            /// Spawn takes the parent, the main tag and the owner list, and passes them to
            /// OnSpawned. Despawn runs OnDespawned.
            /// </summary>
            public static readonly StaticMemoryPool<RowModel, object, MgTreeList, RowModel> Pool
                = new StaticMemoryPool<RowModel, object, MgTreeList, RowModel>(OnSpawned, OnDespawned);

            static readonly Profiling.ZoneHandle _zoneHandleOnSpawned
                = new Profiling.ZoneHandle("MgTreeList.RowModel.OnSpawned");

            static readonly Profiling.ZoneHandle _zoneHandleOnDespawned
                = new Profiling.ZoneHandle("MgTreeList.RowModel.OnDespawned");

            static void OnDespawned(RowModel that)
            {
                that.OnDespawned();
            }

            static void OnSpawned(
                RowModel parent, object tag, MgTreeList owner, RowModel that)
            {
                that.OnSpawned(parent, tag, owner);
            }

            readonly UniRx.CompositeDisposable _viewDisposables = new UniRx.CompositeDisposable();
            readonly MgTags _tags = new MgTags();
            readonly List<RowModel> _children = new List<RowModel>();
            /// <summary>
            /// A read-only view over _children typed as the interface, returned from the explicit
            /// IMgTreeListRowModel.Children.
            /// </summary>
            readonly IReadOnlyList<IMgTreeListRowModel> _childrenCasted;
            readonly Subject<bool> _isSelectedStream = new Subject<bool>();
            readonly Subject<bool> _isExpandedStream = new Subject<bool>();
            /// <summary>
            /// Fires when a child is added to or removed from this row. It does not fire for
            /// reordering by sort or InsertRow.
            /// </summary>
            readonly Subject _childrenChangeStream;
            readonly DisposeGroup _disposables = new DisposeGroup();
            readonly MgControlEvents _controlEvents;

            public IMgControlEvents Events
            {
                get { return _controlEvents; }
            }

            public RowModel()
            {
                _controlEvents = new MgControlEvents(this);
                _childrenCasted = new CastedReadOnlyList<RowModel, IMgTreeListRowModel>(_children);
                _childrenChangeStream = new Subject();
                SetDefaults();
            }

            /// <summary>
            /// The flag is consumed by SortChildrenIfNecessary on the next layout pass.
            /// </summary>
            public void MarkSortDirty()
            {
                _sortDirty = true;
            }

            MgTreeList.RowModel _parent;

            public MgTreeList.RowModel Parent
            {
                get { return _parent; }
            }

            /// <summary>
            /// Yields the nearest parent first and ends with the root row.
            /// </summary>
            public IEnumerable<MgTreeList.RowModel> AllParents
            {
                get
                {
                    if (_parent != null)
                    {
                        yield return _parent;

                        foreach (var x in _parent.AllParents)
                        {
                            yield return x;
                        }
                    }
                }
            }

            /// <summary>
            /// Yields in pre-order, with this row before each child's subtree.
            /// </summary>
            public IEnumerable<IMgTreeListRowModel> GetAllDescendantsAndSelf()
            {
                yield return this;

                foreach (var child in Children)
                {
                    foreach (var grandChild in child.GetAllDescendantsAndSelf())
                    {
                        yield return grandChild;
                    }
                }
            }

            public void AddDisposable(IDisposable disposable)
            {
                _disposables.Add(disposable);
            }

            MgTreeList _owner;

            public IMgTreeList Owner
            {
                get { return _owner; }
            }

            public string Tooltip
            {
                get; set;
            }

            public MgTags Tags
            {
                get { return _tags; }
            }

            public CompositeDisposable ViewDisposables
            {
                get
                {
                    return _viewDisposables;
                }
            }

            /// <summary>
            /// The order matters. The view is detached first, then disposables are flushed, then
            /// children are despawned from the last one backward, and then the row leaves its
            /// parent and the owner's row set before the state is reset.
            /// </summary>
            void OnDespawned()
            {
                _zoneHandleOnDespawned.Begin();

                Assert.That(_isSpawned);
                _isSpawned = false;

                // The view is detached while _owner is still set, because ViewFactory falls back
                // to the owner's factory. SetDefaults clears _owner last, which is also why
                // SetDirty is called before it. Its listeners hear it, as when a clipped row's
                // view is detached, before the row is removed.
                if (View != null)
                {
                    DetachView();
                    _owner._viewDetachedStream.OnNext(this);
                }

                // Runs the disposables registered through AddDisposable for this spawn.
                _disposables.Flush();

                // Children are despawned while this row is still linked, so each child removes
                // itself from this row's list.
                ClearChildren();

                if (_parent != null)
                {
                    // Later siblings shift down one place and are renumbered. Removing B from A,
                    // B, C leaves C at index 1.
                    _parent._children.RemoveAt(_indexInParent);
                    if (_parent._children.Count > _indexInParent)
                    {
                        _parent.UpdateChildrenIndexInParent(_indexInParent);
                    }
                    _indexInParent = -1;

                    _parent._childrenChangeStream.OnNext(Unit.Default);
                    _parent.UpdateViewState();
                    // Marks this row's own flag, which SetDefaults sets again right after.
                    MarkSortDirty();

                    _owner._rows.Remove(this);

                    _owner._rowRemovedStream.OnNext(this);
                }

                _owner.SetDirty();

                // Resets the row for reuse, including clearing _owner, so nothing after this may
                // touch the owner.
                SetDefaults();

                _zoneHandleOnDespawned.End();
            }

            bool _isSpawned;

            /// <summary>
            /// Position in the parent's _children, kept current after removals, inserts and sorts
            /// so that despawn can call RemoveAt directly.
            /// </summary>
            int _indexInParent = -1;

            public void ScrollIntoView()
            {
                // Don't scroll when content pane not given size yet or nothing is in the list
                if (_isClipped && _owner.LayoutTotalHeight > 0 && _owner.ScrollOnSelection)
                {
                    _owner.ScrollTo(this);
                }
            }

            void UpdateViewState()
            {
                if (View == null)
                {
                    return;
                }

                View.UpdateViewState();
            }

            /// <summary>
            /// Rows start expanded, visible and clipped, so a new row gets no view until a layout
            /// pass places it inside the window.
            /// </summary>
            void SetDefaults()
            {
                _owner = null;
                _hasLayout = false;
                _viewFactory = null;
                _isSelected = false;
                _isExpanded = true;
                _isVisible = true;
                _isClipped = true;
                _parent = null;
                _sortDirty = true;
                _restoreState = null;
                _tags.ClearTags();
            }

            /// <summary>
            /// Returns the row to the pool, which runs OnDespawned and despawns the whole subtree.
            /// </summary>
            public void Dispose()
            {
                RowModel.Pool.Despawn(this);
            }

            /// <summary>
            /// Rows with a parent are appended as its last child and registered with the owner. A
            /// parentless spawn, used only for the root row, skips both.
            /// </summary>
            void OnSpawned(RowModel parent, object tag, MgTreeList owner)
            {
                _zoneHandleOnSpawned.Begin();

                Assert.That(!_isSpawned);
                Assert.IsNull(_parent);
                _isSpawned = true;

                _tags.Name = owner.Name;
                _tags.MainTag = tag;
                _parent = parent;
                _owner = owner;

                if (parent != null)
                {
                    // The row is appended even when InsertRow will move it right afterward, so
                    // RowAdded listeners see it at the end.
                    parent._children.Add(this);
                    _indexInParent = parent._children.Count - 1;

                    parent._childrenChangeStream.OnNext(Unit.Default);
                    parent.UpdateViewState();
                    parent.MarkSortDirty();

                    owner._rows.Add(this);
                    owner._rowAddedStream.OnNext(this);
                }

                owner.SetDirty();

                _zoneHandleOnSpawned.End();
            }

            /// <summary>
            /// Target rect from the last layout pass. It is null while the row has no layout.
            /// </summary>
            public RectLocals? RectLocals
            {
                get;
                set;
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
                    if (_isVisible != value)
                    {
                        _isVisible = value;

                        _owner.SetDirty();
                        // The parent's expand icon depends on whether any child is visible, so its
                        // view is refreshed too.
                        _parent?.UpdateViewState();
                    }
                }
            }

            /// <summary>
            /// Written by the owner during each layout pass. UpdateViews attaches a view to a row
            /// exactly when this is false.
            /// </summary>
            bool _isClipped;

            public bool IsClipped
            {
                get { return _isClipped; }
                set { _isClipped = value; }
            }

            bool _hasLayout;

            public bool HasLayout
            {
                get
                {
                    return _hasLayout;
                }
            }

            IMgTreeListRowViewFactory _viewFactory;

            /// <summary>
            /// A per-row factory overrides the owner's. If neither exists, reading this throws.
            /// </summary>
            public IMgTreeListRowViewFactory ViewFactory
            {
                get
                {
                    if (_viewFactory != null)
                    {
                        return _viewFactory;
                    }

                    if (_owner.RowViewFactory == null)
                    {
                        throw Assert.CreateException(
                            "Missing row view populator in MgList '{0}'",
                            _owner.transform.GetFullTransformPath());
                    }

                    return _owner.RowViewFactory;
                }
                set
                {
                    _viewFactory = value;
                    // Marks the list dirty so the row's height is measured again with the new
                    // factory.
                    _owner.SetDirty();
                }
            }

            public float LayoutLeft
            {
                get; private set;
            }

            public float LayoutTop
            {
                get; private set;
            }

            public float LayoutHeight
            {
                get; private set;
            }

            public MgTreeList.RowView View
            {
                get;
                set;
            }

            public IReadOnlyList<RowModel> Children
            {
                get
                {
                    return _children;
                }
            }

            IReadOnlyList<IMgTreeListRowModel> IMgTreeListRowModel.Children
            {
                get
                {
                    return _childrenCasted;
                }
            }

            IMgTreeListRowModel IMgTreeListRowModel.Parent
            {
                get { return _parent; }
            }

            bool _isSelected;

            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        _isSelectedStream.OnNext(value);

                        if (value)
                        {
                            // Only a change to selected scrolls, and only when the row is clipped
                            // and the list allows it.
                            ScrollIntoView();
                        }

                        UpdateViewState();
                    }
                }
            }

            bool _isExpanded;

            public bool IsExpanded
            {
                get { return _isExpanded; }
                set
                {
                    if (_isExpanded != value)
                    {
                        _isExpanded = value;
                        _isExpandedStream.OnNext(value);

                        UpdateViewState();
                        // Expansion changes which descendants get layout, so a rebuild is queued.
                        _owner.SetDirty();
                    }
                }
            }

            public IObservableRx<bool> IsSelectedChangedStream
            {
                get
                {
                    return _isSelectedStream;
                }
            }

            public IObservableRx<bool> IsExpandedChangedStream
            {
                get
                {
                    return _isExpandedStream;
                }
            }

            public IObservableRx<Unit> ChildrenChangedStream
            {
                get { return _childrenChangeStream; }
            }

            IMgTreeListRowView IMgTreeListRowModel.View
            {
                get { return View; }
            }

            bool _sortDirty;

            /// <summary>
            /// Hidden rows and their subtrees get no layout and do not advance layoutPosition.
            /// Otherwise the row takes the current position and its factory's row height, then lays
            /// out children one indent deeper.
            /// </summary>
            public void UpdateViewLayout(float currentIndent, ref float layoutPosition)
            {
                if (!_isVisible)
                {
                    MarkMissingLayout();
                    return;
                }

                LayoutLeft = currentIndent;
                LayoutTop = layoutPosition;
                LayoutHeight = ViewFactory.GetRowViewHeight();
                layoutPosition += LayoutHeight;

                _hasLayout = true;

                // Children are sorted before they are positioned, so a sort changes their order on
                // screen in the same pass.
                SortChildrenIfNecessary();

                if (_isExpanded)
                {
                    for (int i = 0; i < _children.Count; i++)
                    {
                        _children[i].UpdateViewLayout(
                            currentIndent + LayoutIndent, ref layoutPosition);
                    }
                }
                else
                {
                    // Children of a collapsed row lose their layout, which makes them clipped so
                    // their views are detached.
                    for (int i = 0; i < _children.Count; i++)
                    {
                        _children[i].MarkMissingLayout();
                    }
                }
            }

            /// <summary>
            /// The dirty flag is cleared even when no sort function is set, so setting one later
            /// does not re-sort existing rows until something marks them dirty again.
            /// </summary>
            public void SortChildrenIfNecessary()
            {
                if (_sortDirty)
                {
                    _sortDirty = false;

                    if (_owner.SortFunction != null)
                    {
                        _children.Sort(_owner.SortFunction);
                        // Sorting reorders the list, so every stored index is rewritten.
                        UpdateChildrenIndexInParent();
                    }
                }
            }

            void UpdateChildrenIndexInParent(int startFromIndex = 0)
            {
                for (int i = startFromIndex; i < _children.Count; ++i)
                {
                    _children[i]._indexInParent = i;
                }
            }

            void MarkMissingLayout()
            {
                _hasLayout = false;

                for (int i = 0; i < _children.Count; i++)
                {
                    _children[i].MarkMissingLayout();
                }
            }

            public RowModel AddRow()
            {
                return AddRow(null);
            }

            /// <summary>
            /// The row is appended as the last child and uses the owner's view factory unless one
            /// is set on it later.
            /// </summary>
            public RowModel AddRow(object tag)
            {
                return Pool.Spawn(this, tag, _owner);
            }

            public RowModel InsertRow(int index)
            {
                return InsertRow(index, null);
            }

            /// <summary>
            /// The spawn appends the row, so it is taken out and reinserted at index, and indexes
            /// from there on are rewritten. With children A, B, InsertRow(0) gives N, A, B. A sort
            /// function on the owner can reorder this on the next layout, because the spawn marked
            /// the parent's sort dirty.
            /// </summary>
            public RowModel InsertRow(int index, object tag)
            {
                var row = Pool.Spawn(this, tag, _owner);

                _children.RemoveWithConfirm(row);
                _children.Insert(index, row);
                if (_children.Count > index)
                {
                    UpdateChildrenIndexInParent(index);
                }

                return row;
            }

            /// <summary>
            /// Single throws when no child, or more than one child, matches the tag.
            /// </summary>
            public void RemoveRow(object tag)
            {
                _children.Where(x => CompareMainTag(x, tag)).Single().Dispose();
            }

            /// <summary>
            /// Tags are matched as in CompareMainTag, so a null tag matches no row.
            /// </summary>
            public bool HasRow(object tag)
            {
                return _children.Count > 0 && _children.Any(x => CompareMainTag(x, tag));
            }

            /// <summary>
            /// Disposing from the end makes each removal drop the last element, so no sibling
            /// indexes need rewriting.
            /// </summary>
            public void ClearChildren()
            {
                // Note: Iterate from end to improve performance of adding/removing
                for (int i = _children.Count - 1; i >= 0; i--)
                {
                    _children[i].Dispose();
                }

                Assert.That(_children.Count == 0);
            }

            /// <summary>
            /// The view forwards its control events to this row's event object, so handlers on the
            /// row model see input from the view.
            /// </summary>
            public void AttachView()
            {
                Assert.IsNull(View);
                // The root row is never shown and must not get a view.
                Assert.That(this != _owner.RootRow);

                View = (RowView)ViewFactory.SpawnRowView();
                View.Model = this;

                // Forward events from row to the view to the MgTreeList
                View.ForwardEventsTo = _controlEvents;

                View.Tooltip = Tooltip;

                View.OnViewAttached();
                UpdateViewState();
            }

            public void DetachView()
            {
                Assert.IsNotNull(View);
                // Ends the subscriptions made in RowView.OnViewAttached before the view is cleared
                // and handed back to the factory.
                _viewDisposables.Clear();

                var view = View;
                View.OnViewDetached();
                View.Model = null;
                View.ForwardEventsTo = null;
                View.Tooltip = null;
                View = null;
                ViewFactory.DespawnRowView(view);
            }

            /// <summary>
            /// Applies the value to every ancestor up to and including the root row, for example
            /// making a row reachable by showing its parents.
            /// </summary>
            public void SetParentsVisibilityState(bool isVisible)
            {
                if (Parent == null)
                {
                    return;
                }

                Parent.IsVisible = isVisible;
                Parent.SetParentsVisibilityState(isVisible);
            }

            public void SetParentsExpandedState(bool isExpanded)
            {
                if (Parent == null)
                {
                    return;
                }

                Parent.IsExpanded = isExpanded;
                Parent.SetParentsExpandedState(isExpanded);
            }

            /// <summary>
            /// Sets this row and every descendant, starting with this row.
            /// </summary>
            public void SetChildrenExpandedState(bool isExpanded)
            {
                IsExpanded = isExpanded;

                foreach (var child in _children)
                {
                    child.SetChildrenExpandedState(isExpanded);
                }
            }

            /// <summary>
            /// Saved expansion snapshot for PushState and PopState. SetDefaults clears it so a
            /// reused row starts without one.
            /// </summary>
            TreeListRowState _restoreState;

            class TreeListRowState
            {
                public bool Expanded;
            }

            /// <summary>
            /// Saves the expanded flag of this row and its whole subtree. It asserts if this row
            /// already holds an unpopped snapshot.
            /// </summary>
            public void PushState()
            {
                Assert.IsNull (_restoreState, "Cannot push another restore state when one already exists");

                _restoreState = new TreeListRowState()
                {
                    Expanded = IsExpanded,
                };

                foreach (var child in Children)
                {
                    child.PushState();
                }
            }

            /// <summary>
            /// Restores and discards the snapshot for the subtree. If this row has none, it returns
            /// without visiting its children.
            /// </summary>
            public void PopState()
            {
                if (_restoreState == null)
                {
                    return;
                }

                IsExpanded = _restoreState.Expanded;

                _restoreState = null;

                foreach (var child in Children)
                {
                    child.PopState();
                }
            }

            /// <summary>
            /// A null tag never matches.
            /// </summary>
            bool CompareMainTag(IMgTreeListRowModel row, object tag)
            {
                if (tag != null)
                {
                    // Value types are boxed, so two equal values would be different objects. They
                    // are compared with Equals instead, so 5 matches a stored 5.
                    if (tag.GetType().IsValueType)
                    {
                        return object.Equals(row.Tags.MainTag, tag);
                    }

                    // Reference types match only when they are the same instance.
                    return row.Tags.MainTag == tag;
                }

                return false;
            }

            IMgTreeListRowModel IMgTreeListRowModel.AddRow(object tag)
            {
                return AddRow(tag);
            }

            IMgTreeListRowModel IMgTreeListRowModel.InsertRow(int index)
            {
                return InsertRow(index);
            }

            IMgTreeListRowModel IMgTreeListRowModel.InsertRow(int index, object tag)
            {
                return InsertRow(index, tag);
            }
        }
    }
}
