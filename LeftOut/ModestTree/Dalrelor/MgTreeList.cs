/*
 * Keeps a tree of pooled row models and positions their views as a vertically scrolling, indented
 * list, creating a view only for rows that fall inside the visible window. Adding or disposing a
 * RowModel updates its parent's children, the owner's flat _rows list and the add/remove streams,
 * then marks the list dirty for a layout rebuild. In the LayoutTopDownVertical rebuild phase, the
 * list lays rows out top to bottom, then derives the visible window from the scroll value and
 * marks each row clipped or not. Update then detaches views of clipped rows and attaches and
 * positions views for the rest. Views come from an IRowViewFactory, set either per row or on the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util.Debugging;
using UnityEngine;
using Zenject;
using UniRx;
using UnityEngine.UI;
using Assert = ModestTree.Assert;

namespace ModestTree.Dalrelor
{
    [DisallowMultipleComponent]
    [AddComponentMenu("DALRELOR/TreeList", 32)]
    public class MgTreeList : DalreLorControl, IMgCanvasElement
    {
        /// <summary>
        /// Rows are recycled through Pool, so all per-use state is set in OnSpawned and reset in
        /// OnDespawned/SetDefaults, while the constructor only runs once per pooled instance.
        /// </summary>
        public class RowModel : MgVirtualControlBase, IDisposable, IDisposableCollector
        {
            /// <summary>
            /// Spawn takes the parent, tag and owner, in that order, and forwards them to
            /// OnSpawned; a null parent is used only for the root row.
            /// </summary>
            public static readonly StaticMemoryPool<RowModel, object, MgTreeList, RowModel> Pool = new StaticMemoryPool<RowModel, object, MgTreeList, RowModel>(
                OnSpawned, OnDespawned);

            readonly List<RowModel> _children = new List<RowModel>();
            readonly Subject<bool> _isExpandedStream = new Subject<bool>();
            readonly UniRx.Subject _viewAttachedStream = new UniRx.Subject();
            readonly UniRx.Subject _viewDetachedStream = new UniRx.Subject();
            /// <summary>
            /// Created and subscribed in the constructor rather than in SetDefaults, so the
            /// MarkSortDirty subscription survives pool reuse.
            /// </summary>
            readonly Subject _childrenChangeStream;
            readonly DisposeGroup _disposables = new DisposeGroup();
            RowModel _parent;
            MgTreeList _owner;
            IRowViewFactory _viewFactory;

            bool _isVisible;
            bool _isClipped;
            bool _isSpawned;
            bool _hasLayout;
            bool _isExpanded;
            bool _sortDirty;

            /// <summary>
            /// Any add or remove of a child fires the children-change stream, which flags this
            /// row's children for re-sorting on the next layout pass.
            /// </summary>
            public RowModel()
            {
                _childrenChangeStream = new Subject();
                _childrenChangeStream.Subscribe(MarkSortDirty);
                SetDefaults();
            }

            void MarkSortDirty()
            {
                _sortDirty = true;
            }

            public RowModel Parent
            {
                get
                {
                    return _parent;
                }
            }

            /// <summary>
            /// Walks up the parent chain nearest first, so for a top-level row it yields only the
            /// root row.
            /// </summary>
            public IEnumerable<RowModel> AllParents
            {
                get
                {
                    if (_parent == null)
                    {
                        yield break;
                    }

                    yield return _parent;

                    foreach (var item in _parent.AllParents)
                    {
                        yield return item;
                    }
                }
            }

            /// <summary>
            /// Depth-first pre-order: this row, then each child followed by all of that child's
            /// descendants, in the current child order.
            /// </summary>
            public IEnumerable<RowModel> GetAllDescendantsAndSelf()
            {
                yield return this;

                foreach (var row in Children)
                {
                    foreach (var subChild in row.GetAllDescendantsAndSelf())
                    {
                        yield return subChild;
                    }
                }
            }

            public void AddDisposable(IDisposable disposable)
            {
                _disposables.Add(disposable);
            }

            public MgTreeList TreeList
            {
                get
                {
                    return _owner;
                }
            }

            static void OnDespawned(RowModel that)
            {
                that.OnDespawned();
            }

            /// <summary>
            /// Order matters here: disposables are flushed and the view detached while the row
            /// still has its owner and tag, children are disposed before this row is unlinked, and
            /// SetDefaults runs last because it nulls _owner.
            /// </summary>
            void OnDespawned()
            {
                Assert.That(_isSpawned);

                _isSpawned = false;

                _disposables.Flush();

                if (View != null)
                {
                    DetachView();
                }

                // Each child's despawn removes it from this row's _children, which is why
                // ClearChildren walks the list backwards.
                ClearChildren();

                // Only non-root rows are linked to a parent and listed in the owner's _rows, so
                // the root is never unlinked here.
                if (_parent != null)
                {
                    _parent._children.RemoveWithConfirm(this);
                    _parent._childrenChangeStream.OnNext();
                    _owner._rows.RemoveWithConfirm(this);
                    _owner._rowRemovedStream.OnNext(this);
                }

                // Uses _owner before SetDefaults clears it.
                _owner.SetDirty();

                SetDefaults();
            }

            /// <summary>
            /// Does nothing for rows already inside the visible window, for an empty layout, or
            /// when the owner has ScrollOnSelection turned off.
            /// </summary>
            public void ScrollIntoView()
            {
                if (_isClipped && _owner.LayoutTotalHeight > 0 && _owner.ScrollOnSelection)
                {
                    _owner.ScrollTo(this);
                }
            }

            /// <summary>
            /// New rows start clipped, so they get no view until a layout pass places them inside
            /// the visible window, and start expanded and visible.
            /// </summary>
            void SetDefaults()
            {
                MainTag = null;
                _owner = null;
                _hasLayout = false;
                _viewFactory = null;
                _isExpanded = true;
                _isVisible = true;
                _isClipped = true;
                _parent = null;
                _sortDirty = true;

                ClearTags();
            }

            public void Dispose()
            {
                Pool.Despawn(this);
            }

            static void OnSpawned(RowModel parent, object tag, MgTreeList owner, RowModel that)
            {
                that.OnSpawned(parent, tag, owner);
            }

            /// <summary>
            /// Asserts the instance is fresh from the pool: not spawned, no leftover disposables
            /// and no parent.
            /// </summary>
            void OnSpawned(RowModel parent, object tag, MgTreeList owner)
            {
                Assert.That(!_isSpawned);
                Assert.That(_disposables.IsEmpty);
                Assert.IsNull(_parent);

                _isSpawned = true;

                MainTag = tag;
                _parent = parent;
                _owner = owner;

                // The root row, spawned with a null parent, stays out of _rows and fires no
                // RowAddedStream event.
                if (parent != null)
                {
                    Assert.That(!parent._children.Contains(this));

                    parent._children.Add(this);
                    parent._childrenChangeStream.OnNext();

                    owner._rows.Add(this);
                    owner._rowAddedStream.OnNext(this);
                }

                owner.SetDirty();
            }

            public RectLocals? RectLocals
            {
                get;
                set;
            }

            public IObservableRx<Unit> ViewAttachedStream
            {
                get
                {
                    return _viewAttachedStream;
                }
            }

            public IObservableRx<Unit> ViewDetachedStream
            {
                get
                {
                    return _viewDetachedStream;
                }
            }

            /// <summary>
            /// Changing visibility invalidates layout because hidden rows and all their descendants
            /// lose their layout.
            /// </summary>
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
                    }
                }
            }

            public bool IsClipped
            {
                get
                {
                    return _isClipped;
                }
                set
                {
                    _isClipped = value;
                }
            }

            public bool HasLayout
            {
                get
                {
                    return _hasLayout;
                }
            }

            /// <summary>
            /// A factory set on the row overrides the list's RowViewFactory; otherwise the list's
            /// factory must exist or the assertion fails.
            /// </summary>
            public IRowViewFactory ViewFactory
            {
                get
                {
                    if (_viewFactory != null)
                    {
                        return _viewFactory;
                    }

                    Assert.IsNotNull(_owner.RowViewFactory, "Missing row view populator in MgList '{0}'", _owner.transform.GetFullTransformPath());
                    return _owner.RowViewFactory;
                }
                set
                {
                    _viewFactory = value;
                    _owner.SetDirty();
                }
            }

            public override string Name
            {
                get
                {
                    return "MgTreeListRowModel";
                }
            }

            public float LayoutLeft
            {
                get;
                private set;
            }

            public float LayoutTop
            {
                get;
                private set;
            }

            public float LayoutHeight
            {
                get;
                private set;
            }

            public RowView View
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

            public bool IsExpanded
            {
                get
                {
                    return _isExpanded;
                }
                set
                {
                    if (_isExpanded != value)
                    {
                        _isExpanded = value;
                        _isExpandedStream.OnNext(value);
                        _owner.SetDirty();
                    }
                }
            }

            public IObservableRx<bool> IsExpandedChangeStream
            {
                get
                {
                    return _isExpandedStream;
                }
            }

            public IObservableRx<Unit> ChildrenChangeStream
            {
                get
                {
                    return _childrenChangeStream;
                }
            }

            /// <summary>
            /// Lays this row and its exposed descendants out in pre-order, advancing layoutPosition
            /// by each row's height, so later siblings land below an expanded subtree. For example,
            /// with 50-pixel rows, top-level row A at 0 with one child, the child gets top 50 and
            /// indent 15, and A's next sibling gets top 100.
            /// </summary>
            public void UpdateViewLayout(float currentIndent, ref float layoutPosition)
            {
                // A hidden row takes no space, and neither does anything under it.
                if (!_isVisible)
                {
                    MarkMissingLayout();
                    return;
                }

                LayoutLeft = currentIndent;
                LayoutTop = layoutPosition;
                LayoutHeight = ViewFactory.GetRowViewHeight(this);
                layoutPosition += LayoutHeight;
                _hasLayout = true;

                // Children are sorted before they are laid out, so their layout order matches the
                // sort.
                SortChildrenIfNecessary();

                if (_isExpanded)
                {
                    for (int i = 0; i < _children.Count; i++)
                    {
                        _children[i].UpdateViewLayout(currentIndent + LayoutIndent, ref layoutPosition);
                    }
                }
                else
                {
                    // A collapsed row keeps its own layout but clears it for its whole subtree,
                    // which makes those rows clipped in the scrolling pass.
                    for (int i = 0; i < _children.Count; i++)
                    {
                        _children[i].MarkMissingLayout();
                    }
                }
            }

            /// <summary>
            /// The dirty flag is cleared even when there is no SortFunction; setting SortFunction
            /// alone marks no list dirty, so a new comparison applies only to lists whose children
            /// change afterwards.
            /// </summary>
            public void SortChildrenIfNecessary()
            {
                if (_sortDirty)
                {
                    _sortDirty = false;
                    if (_owner.SortFunction != null)
                    {
                        _children.Sort(_owner.SortFunction);
                    }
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
            /// The new row joins the end of this row's children and shares this row's owner.
            /// </summary>
            public RowModel AddRow(object tag)
            {
                return Pool.Spawn(this, tag, _owner);
            }

            /// <summary>
            /// Tags are compared with object ==, which is reference equality, and Single throws
            /// unless exactly one child matches.
            /// </summary>
            public void RemoveRow(object tag)
            {
                _children.Where(x => x.MainTag == tag).Single().Dispose();
            }

            public void ClearChildren()
            {
                for (int i = _children.Count - 1; i >= 0; i--)
                {
                    _children[i].Dispose();
                }

                Assert.That(_children.Count == 0);
            }

            /// <summary>
            /// The root row never gets a view. The row-level stream fires before the list-level
            /// one, and both fire after Model and Tooltip are set, so subscribers can use View.
            /// </summary>
            public void AttachView()
            {
                Assert.IsNull(View);
                Assert.That(this != _owner.RootRow);

                View = ViewFactory.SpawnRowView(this, _owner.ContentPanel.transform);

                Assert.IsEqual(View.transform.parent, _owner.ContentPanel.transform);

                View.Model = this;
                View.Tooltip = Tooltip;

                _viewAttachedStream.OnNext();
                _owner._viewAttachedStream.OnNext(this);
            }

            /// <summary>
            /// The detach streams fire while View is still set, so subscribers can clean up state
            /// on the view before it is handed back to the factory.
            /// </summary>
            public void DetachView()
            {
                Assert.IsNotNull(View);

                _viewDetachedStream.OnNext();
                _owner._viewDetachedStream.OnNext(this);

                var rowView = View;

                View.Model = null;
                View.Tooltip = null;
                View = null;

                ViewFactory.DespawnRowView(rowView);
            }

            /// <summary>
            /// Applies the state to every ancestor up to and including the root row, but not to
            /// this row.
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
            /// Applies to this row and its entire subtree, firing IsExpandedChangeStream for each
            /// row that actually changes.
            /// </summary>
            public void SetChildrenExpandedState(bool isExpanded)
            {
                IsExpanded = isExpanded;

                foreach (var child in _children)
                {
                    child.SetChildrenExpandedState(isExpanded);
                }
            }
        }

        // Just a dummy placeholder
        public class RowView : MgProxyUiControl
        {
            /// <summary>
            /// Forwards the proxied control to the row model, so the view acts on behalf of
            /// whichever model is attached.
            /// </summary>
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
        /// Supplies a view for a model under the given parent transform, takes views back when rows
        /// leave the window, and reports each row's height for layout.
        /// </summary>
        public interface IRowViewFactory
        {
            RowView SpawnRowView(RowModel model, Transform parent);
            void DespawnRowView(RowView view);
            float GetRowViewHeight(RowModel model);
        }

        const string RowTagName = "MgTreeListRow";

        /// <summary>
        /// Horizontal offset added per tree level: top-level rows sit at 0, their children at 15,
        /// grandchildren at 30.
        /// </summary>
        const float LayoutIndent = 15f;

        bool _hasInitialized;
        float _layoutTotalHeight;
        float _scrollValue;

        readonly UniRx.Subject<RowModel> _viewAttachedStream = new UniRx.Subject<RowModel>();
        readonly UniRx.Subject<RowModel> _viewDetachedStream = new UniRx.Subject<RowModel>();
        readonly UniRx.Subject<RowModel> _rowAddedStream = new UniRx.Subject<RowModel>();
        readonly UniRx.Subject<RowModel> _rowRemovedStream = new UniRx.Subject<RowModel>();

        [SerializeField]
        [InjectOptional]
        MgMonoControl _contentPanel;

        [SerializeField]
        [InjectOptional]
        MgScrollbar _scrollbar;

        [SerializeField]
        bool _scrollOnDrag = true;

        [SerializeField]
        bool _scrollOnSelection = true;

        /// <summary>
        /// Shared by every row; each row sorts its own children with it in SortChildrenIfNecessary.
        /// </summary>
        Comparison<RowModel> _globalSortFunction;

        RowModel _rootRow;

        /// <summary>
        /// Flat list of every non-root row in the order they were spawned; the layout and view
        /// passes iterate it rather than the tree.
        /// </summary>
        readonly List<RowModel> _rows = new List<RowModel>();

        public virtual int LayoutPriority
        {
            get { return 0; }
        }

        public Comparison<RowModel> SortFunction
        {
            get
            {
                return _globalSortFunction;
            }
            set
            {
                _globalSortFunction = value;
            }
        }

        public float ScrollValue
        {
            get
            {
                return _scrollValue;
            }
        }

        /// <summary>
        /// A scroll value of 1 puts the window at the top of the content and 0 at the bottom, as
        /// CalculateScrollBounds shows.
        /// </summary>
        public float NormalizedScrollValue
        {
            get
            {
                return _scrollValue;
            }
            set
            {
                SetScroll(Mathf.Clamp01(value));
            }
        }

        /// <summary>
        /// Converts between the normalized value and pixels over the range that cannot fit in the
        /// panel. For example, 500 pixels of content in a 200-pixel panel gives 300 scrollable
        /// pixels, so a value of 0.5 reads as 150, and setting it to 180 stores 0.6.
        /// </summary>
        public float PixelScrollValue
        {
            get
            {
                var totalScrollablePixels = _layoutTotalHeight - _contentPanel.RectTransform.rect.height;
                return _scrollValue * totalScrollablePixels;
            }
            set
            {
                var totalScrollablePixels = _layoutTotalHeight - _contentPanel.RectTransform.rect.height;

                // Content exactly as tall as the panel gives zero scrollable pixels, so the
                // division is avoided.
                if (totalScrollablePixels == 0)
                {
                    SetScroll(0);
                }
                else
                {
                    SetScroll(Mathf.Clamp01(value / totalScrollablePixels));
                }
            }
        }

        public bool ScrollOnDrag
        {
            get
            {
                return _scrollOnDrag;
            }
            set
            {
                _scrollOnDrag = value;
            }
        }

        public bool ScrollOnSelection
        {
            get
            {
                return _scrollOnSelection;
            }
            set
            {
                _scrollOnSelection = value;
            }
        }

        public IReadOnlyList<RowModel> Rows
        {
            get
            {
                return _rows;
            }
        }

        public RowModel RootRow
        {
            get
            {
                Assert.IsNotNull(_rootRow);
                return _rootRow;
            }
        }

        public MgScrollbar Scrollbar
        {
            get
            {
                return _scrollbar;
            }
            set
            {
                _scrollbar = value;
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

        public float LayoutTotalHeight
        {
            get
            {
                return _layoutTotalHeight;
            }
        }

        public IRowViewFactory RowViewFactory
        {
            get;
            set;
        }

        public IObservableRx<RowModel> RowRemovedStream
        {
            get
            {
                return _rowRemovedStream;
            }
        }

        public IObservableRx<RowModel> RowAddedStream
        {
            get
            {
                return _rowAddedStream;
            }
        }

        public IObservableRx<RowModel> ViewAttachedStream
        {
            get
            {
                return _viewAttachedStream;
            }
        }

        public IObservableRx<RowModel> ViewDetachedStream
        {
            get
            {
                return _viewDetachedStream;
            }
        }

        /// <summary>
        /// Must run before Update, which asserts it has, and before anything reads RootRow. The
        /// spawned root row has no parent, so it is not added to Rows.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            Assert.IsNotNull(_contentPanel, "Content panel missing from MgTreeList");

            _rootRow = RowModel.Pool.Spawn(null, null, this);

            if (_scrollbar != null)
            {
                _scrollbar.ValueChanged += OnScrollBarChanged;
            }

            // These subscriptions are tied to the content panel's lifetime rather than to this
            // component.
            _contentPanel.DragSourceStartStream.Subscribe(OnDragSourceStart).AddTo(_contentPanel);
            _contentPanel.DragSourceTickStream.Subscribe(OnContentPanelDragTick).AddTo(_contentPanel);
            _contentPanel.MouseWheelStream.Subscribe(args => OnContentPanelMouseWheel(args)).AddTo(_contentPanel);

            _hasInitialized = true;
        }

        /// <summary>
        /// When drag scrolling is on, the drag is claimed silently and its start position is kept
        /// as the baseline for the per-tick deltas.
        /// </summary>
        void OnDragSourceStart(MgDragStartArgs args)
        {
            if (_scrollOnDrag)
            {
                args.Use(null, MgDragAcceptMethods.Silent);
                _lastMousePosition = args.Mouse.ScreenPosition;
            }
        }

        /// <summary>
        /// Rows are cleared before the root is disposed. Disposing the root then only flushes and
        /// resets it, since it has no children and no parent.
        /// </summary>
        protected override void OnDestroy()
        {
            ClearRows();
            RootRow.Dispose();

            if (_scrollbar != null)
            {
                _scrollbar.ValueChanged -= OnScrollBarChanged;
            }

            base.OnDestroy();
        }

        Vector2 _lastMousePosition;

        /// <summary>
        /// The drag's vertical screen movement since the last tick is applied as a pixel scroll
        /// change. For example, a 30-pixel delta over 300 scrollable pixels moves the value by 0.1.
        /// </summary>
        void OnContentPanelDragTick(MgDragTickArgs args)
        {
            if (!_scrollOnDrag)
            {
                return;
            }

            var delta = _lastMousePosition - args.Mouse.ScreenPosition;
            _lastMousePosition = args.Mouse.ScreenPosition;
            PixelScrollValue += delta.y;
        }

        /// <summary>
        /// Each wheel event moves 100 pixels per unit of wheel magnitude, in the direction of the
        /// wheel's vertical sign. For example, a delta of (0, 1) adds 100 pixels.
        /// </summary>
        void OnContentPanelMouseWheel(MgMouseWheelArgs args)
        {
            args.Use();

            var speed = 100f;

            PixelScrollValue += Mathf.Sign(args.Mouse.WheelDelta.y) * args.Mouse.WheelDelta.magnitude * speed;
        }

        void ScrollContentPanel(float value)
        {
            SetScroll(Mathf.Clamp01(_scrollValue - value));
        }

        /// <summary>
        /// Changes that come from the scrollbar skip writing back to it, unlike SetScroll.
        /// </summary>
        void OnScrollBarChanged(float value)
        {
            SetScrollInternal(value);
        }

        /// <summary>
        /// The value is not clamped here; the property setters clamp before calling.
        /// </summary>
        public void SetScroll(float value)
        {
            SetScrollInternal(value);

            if (_scrollbar != null)
            {
                _scrollbar.Set(_scrollValue, false);
            }
        }

        void SetScrollInternal(float value)
        {
            _scrollValue = value;
            SetDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();

            SetDirty();
        }

        void IMgCanvasElement.LayoutComplete() { }
        void IMgCanvasElement.GraphicUpdateComplete() { }

        /// <summary>
        /// Only the top-down vertical phase does work. Layout runs first because scrolling needs
        /// the fresh total height and row positions.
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
        /// An inactive list queues nothing; the scrollbar is also queued so it can pick up the new
        /// size and value.
        /// </summary>
        void SetDirty()
        {
            if (IsActive)
            {
                MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);

                if (_scrollbar != null && _scrollbar.transform != null)
                    MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollbar.transform);
            }
        }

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
        /// All rows descend from the root, so disposing the root's children empties _rows, which
        /// the assertion checks.
        /// </summary>
        public void ClearRows()
        {
            RootRow.ClearChildren();
            Assert.That(_rows.Count == 0);
        }

        /// <summary>
        /// Only the root's children are laid out, at indent 0. The root row itself never gets a
        /// layout, and the running position ends as the total content height.
        /// </summary>
        void UpdateViewLayout()
        {
            _layoutTotalHeight = 0;

            RootRow.SortChildrenIfNecessary();

            foreach (var child in RootRow.Children)
            {
                child.UpdateViewLayout(0, ref _layoutTotalHeight);
            }
        }

        /// <summary>
        /// When everything fits, the scrollbar fills its track, sits at the top and its graphic is
        /// hidden at once. Otherwise its handle size is the visible fraction: for 200 of 500
        /// pixels, 0.4.
        /// </summary>
        void UpdateScrollbarLayout(float availableHeight)
        {
            if (_scrollbar != null)
            {
                if (availableHeight >= _layoutTotalHeight)
                {
                    _scrollbar.size = 1.0f;
                    _scrollbar.Set(1, false);
                    _scrollbar.targetGraphic.CrossFadeAlpha(0f, 0f, true);
                    return;
                }

                _scrollbar.size = (availableHeight / _layoutTotalHeight);
                _scrollbar.Set(_scrollValue, false);
                _scrollbar.targetGraphic.CrossFadeAlpha(1f, 0f, true);
            }
        }

        /// <summary>
        /// Converts the scroll value into the window's span in content coordinates. For example,
        /// with 500 pixels of content, a 200-pixel panel and a scroll value of 0.25, the window
        /// runs from 0.75 × 300 = 225 to 425.
        /// </summary>
        void CalculateScrollBounds(float availableHeight, out float beginPosition, out float endPosition)
        {
            if (availableHeight >= _layoutTotalHeight)
            {
                beginPosition = 0;
                endPosition = availableHeight;
                return;
            }

            beginPosition = (1f - _scrollValue) * (_layoutTotalHeight - availableHeight);
            endPosition = beginPosition + availableHeight;
        }

        void UpdateViewScrolling()
        {
            float availableHeight = _contentPanel.RectTransform.rect.height;

            UpdateScrollbarLayout(availableHeight);

            float beginPosition, endPosition;
            CalculateScrollBounds(availableHeight, out beginPosition, out endPosition);

            UpdateRowLayoutAndIsVisible(beginPosition, endPosition);
        }

        /// <summary>
        /// Rows without layout are always clipped, so the view pass never reads a null RectLocals
        /// for a row it shows.
        /// </summary>
        void UpdateRowLayoutAndIsVisible(float beginPosition, float endPosition)
        {
            foreach (var row in _rows)
            {
                if (row.HasLayout)
                {
                    Assert.That(row.IsVisible);

                    // A row is clipped only when it lies wholly outside the window. With a window
                    // of 225 to 425, a 50-pixel row at top 400 stays unclipped even though it runs
                    // past the window's end.
                    row.IsClipped = endPosition < row.LayoutTop || beginPosition > (row.LayoutTop + row.LayoutHeight);

                    // The row's position relative to the window start, for example 400 − 225 =
                    // 175.
                    var relativePositionY = row.LayoutTop - beginPosition;

                    var locals = new RectLocals();

                    locals.AnchorMin.x = 0;
                    locals.AnchorMax.x = 1;
                    // Stretches the row across the panel width and uses the indent both as the
                    // horizontal offset and as the amount taken off the width.
                    locals.SizeDelta.x = -row.LayoutLeft;
                    locals.AnchoredPosition.x = row.LayoutLeft;
                    locals.SetRect(VertAnchor.Top, VertEdge.Bottom, relativePositionY, row.LayoutHeight);

                    row.RectLocals = locals;
                }
                else
                {
                    row.IsClipped = true;
                    row.RectLocals = null;
                }
            }
        }

        /// <summary>
        /// Estimates the content height as the number of exposed rows times the focus row's height,
        /// so it assumes uniform row heights. It counts a row as exposed when its whole ancestor
        /// chain, up to a top-level row, is expanded.
        /// </summary>
        public void ScrollTo(RowModel focusRow)
        {
            var exposedRows = new List<RowModel>();

            foreach (var child in RootRow.Children)
            {
                GetExposedRowsRecursivly(child, exposedRows);
            }

            var rowSize = focusRow.ViewFactory.GetRowViewHeight(focusRow);
            var height = ContentPanel.RectTransform.rect.height;
            var totalScrollableHeight = exposedRows.Count * rowSize;

            // Rebuilds the current window from the scroll value, as CalculateScrollBounds does,
            // but over the estimated height.
            var beginPosition = (1 - ScrollValue) * (totalScrollableHeight - height);
            var endPosition = beginPosition + height;

            // A window that runs past the content end is shifted back by the overshoot.
            if (endPosition > totalScrollableHeight)
            {
                beginPosition -= endPosition - totalScrollableHeight;
                endPosition -= endPosition - totalScrollableHeight;
            }

            endPosition = Mathf.Clamp(endPosition, 0, totalScrollableHeight);
            beginPosition = Mathf.Clamp(beginPosition, 0, totalScrollableHeight);

            // If the row's bottom is below the window, scroll so that its bottom sits at the
            // window's end. For example, with LayoutTop 300, a total of 500 and a height of 200:
            // 1 - (350 - 200)/(500 - 200) = 0.5.
            if (focusRow.LayoutTop + rowSize > endPosition)
            {
                SetScroll(Mathf.Clamp01(1 - (focusRow.LayoutTop + rowSize - height) / (totalScrollableHeight - height)));
            }

            // When the row's top is above the window, the scroll value is set from its top. For
            // example, a top of 50 over a total of 500 gives 0.9.
            if (focusRow.LayoutTop < beginPosition)
            {
                SetScroll(Mathf.Clamp01(1 - focusRow.LayoutTop / totalScrollableHeight));
            }
        }

        void GetExposedRowsRecursivly(RowModel parent, List<RowModel> exposedRows)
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
        /// Runs every frame, so views follow the clipping computed by the most recent layout
        /// rebuild.
        /// </summary>
        public void Update()
        {
            Assert.That(_hasInitialized, "MgTreeList was not initialized");
            UpdateViews();
        }

        /// <summary>
        /// Performs two passes: the first frees the views of clipped rows, and the second creates
        /// views for unclipped rows and positions every unclipped view.
        /// </summary>
        void UpdateViews()
        {
            // Do this first to minimize draw calls by trying to detach all hidden views
            foreach (var row in _rows)
            {
                if (row.IsClipped && row.View != null)
                {
                    row.DetachView();
                }
            }

            // Unclipped rows always carry RectLocals from the last rebuild, because rows without
            // layout are forced to be clipped.
            foreach (var row in _rows)
            {
                if (!row.IsClipped)
                {
                    if (row.View == null)
                    {
                        row.AttachView();
                    }

                    row.View.RectTransform.SetLocals(row.RectLocals.Value);
                }
            }
        }
    }
}
