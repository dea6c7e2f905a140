/*
 * Presents a scrollable list of text options inside a popup and reports which option was clicked
 * through ItemClicked. PopulateMenu turns each option string into a ViewRow, lays all rows out in
 * one column of fixed row height, and scrolls to the top. UpdateViewScrolling decides which rows
 * fall inside the visible content rect and gives only those a row UI object. It takes these
 * objects from a pool that starts with the prototype row and grows on demand. Rows that scroll out
 * of view return their UI object to the pool, so the number of live row objects tracks the number
 * of visible rows rather than the number of options.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.DorriZa
{
    public class PopupContextMenu : PopupBase
    {
        /// <summary>
        /// Pool of inactive row UI objects, keyed by factory. The only key used is _rowFactory.
        /// AttachUi pops from its stack and DetachUi pushes back onto it.
        /// </summary>
        readonly Dictionary<IUiFactory, Stack<UiObjectRegistry>> _uiPool = new Dictionary<IUiFactory, Stack<UiObjectRegistry>>();
        readonly List<ViewRow> _allRows = new List<ViewRow>();
        /// <summary>
        /// Rows added by PopulateMenu, in option order. Layout walks only these.
        /// </summary>
        readonly List<ViewRow> _rootRows = new List<ViewRow>();
        /// <summary>
        /// Rows placed by the last UpdateViewLayout. Scrolling and click lookup search only this
        /// list.
        /// </summary>
        readonly List<ViewRow> _activeRows = new List<ViewRow>();

        public event Action<PopupContextMenu, string> ItemClicked = delegate { };

        private IUiFactory _rowFactory;
        private UiObjectRegistry _ui;

        private MgMonoControl _popupPanel;
        private MgMonoControl _contentPanel;
        private MgScrollbar _scrollbar;

        /// <summary>
        /// Sum of row heights from the last layout pass. UpdateViewScrolling compares it with the
        /// view height to decide whether scrolling is needed.
        /// </summary>
        float _layoutTotalHeight;
        float _rowHeight;

        public override MgMonoControl PopupBody
        {
            get { return _popupPanel; }
        }

        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "LazyScrollPanel")] IUiFactory lazyScrollPanelFactory,
            [Inject(Id = "PopupRows")] IUiFactory rowFactory)
        {
            _ui = lazyScrollPanelFactory.Create(null);
            _popupPanel = _ui.GetRoot<MgMonoControl>();
            _contentPanel = _ui.Get<MgMonoControl>("Content");
            _scrollbar = _ui.Get<MgScrollbar>("Scrollbar");

            _rowFactory = rowFactory;

            // The first row object is created up front so its size can be read. It then becomes
            // the first pooled object, so the first visible row reuses it instead of creating
            // another.
            var prototype = _rowFactory.Create(_contentPanel.transform);
            _uiPool.Add(_rowFactory, new Stack<UiObjectRegistry>());
            _uiPool[_rowFactory].Push(prototype);

            // Every row gets this height, so all row positions are multiples of it.
            _rowHeight = prototype.RootInfo.Size.y;
            _scrollbar.ValueChanged += UpdateViewScrolling;
            _popupPanel.UseRaycastEvent = true;
            _popupPanel.IsFocusable = true;
        }

        public override void Dispose()
        {
            _scrollbar.ValueChanged -= UpdateViewScrolling;
            GameObject.Destroy(_popupPanel.gameObject);
            base.Dispose();
        }

        /// <summary>
        /// The base call re-parents and stretches the popup body, which can change the content rect
        /// height. Visible rows are therefore recomputed at the current scrollbar value.
        /// </summary>
        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(parent, container, bounds);
            var offset = _scrollbar.value;
            UpdateViewScrolling(offset);
        }

        /// <summary>
        /// Returns every attached row's UI to the pool before the lists are emptied. Otherwise
        /// those objects would stay active and subscribed with no row pointing at them.
        /// </summary>
        void ClearRows()
        {
            foreach (var row in _allRows)
            {
                if (row.IsAttached)
                {
                    DetachUi(row);
                }
            }
            _allRows.Clear();
            _rootRows.Clear();
            _activeRows.Clear();
        }

        public void PopulateMenu(string[] options, int maxOptions = 5)
        {
            // Lowers the window by one full window height each time it is called, so repeated
            // calls keep moving it down.
            WindowPosition -= new Vector2(0, WindowHeight);

            foreach (var opt in options)
            {
                _rootRows.Add(UpdateFromOption(opt));
            }

            UpdateViewLayout();
            // A value of 1 maps to viewTop 0, so the list opens showing its first rows.
            UpdateViewScrolling(1);
        }

        private ViewRow UpdateFromOption(string option)
        {
            var row = new ViewRow();
            row.Option = option;
            _allRows.Add(row);
            return row;
        }

        void UpdateViewLayout()
        {
            _activeRows.Clear();
            _layoutTotalHeight = 0;

            foreach (var row in _rootRows)
            {
                UpdateViewLayout(row, 0, ref _layoutTotalHeight);
            }
        }

        /// <summary>
        /// Rows are stacked top-down. Each row starts where the previous one ended, and the running
        /// total ends up in _layoutTotalHeight. Every row placed here gets an indent of 0.
        /// </summary>
        void UpdateViewLayout(ViewRow row, float currentIndent, ref float layoutPosition)
        {
            _activeRows.Add(row);
            row.LayoutIndent = currentIndent;
            row.LayoutPosition = layoutPosition;
            row.LayoutHeight = _rowHeight;
            layoutPosition += row.LayoutHeight;        

        }

        void RowMouseClick(MgMouseClickArgs obj)
        {
            // Single throws if no attached row, or more than one, owns the clicked control. Only
            // attached rows are subscribed to clicks, so exactly one match is expected.
            var clickedRow = _activeRows.Single(
                cur => cur.IsAttached && cur.UiButton == obj.Control);
            ItemClicked(this, clickedRow.Option);
        }

        void UpdateViewScrolling(float value)
        {
            float viewSize;
            float viewTop;
            float viewBottom;

            var rect = _contentPanel.RectTransform.rect;
            viewSize = rect.height;

            // When all rows fit, the scrollbar fills its track and the view is pinned to the top.
            if (viewSize >= _layoutTotalHeight)
            {
                _scrollbar.size = 1;
                _scrollbar.Set(1);
                viewTop = 0;
                viewBottom = viewSize;
            }
            else
            {
                // The thumb size is the visible fraction and the offset is inverted, so 1 means
                // top. For example, with total 200, view 80 and value 0.25: size is 0.4, viewTop =
                // 0.75 × 120 = 90, and viewBottom = 170.
                _scrollbar.size = viewSize / _layoutTotalHeight;
                _scrollbar.Set(value);
                viewTop = (1 - value) * (_layoutTotalHeight - viewSize);
                viewBottom = viewTop + viewSize;
            }

            // Rows leaving view are detached before any are attached. This puts their UI objects
            // back in the pool first, so newly visible rows reuse them instead of creating new
            // ones.
            foreach (var row in _activeRows)
            {
                var isRowLoaded = row.IsAttached;
                // A row counts as visible if any part of it overlaps the view. With viewTop 90 and
                // viewBottom 170, a row at 80 with height 20 is visible, and its rowTop of -10
                // leaves it partly clipped above.
                var isRowVisible = viewBottom > row.LayoutPosition && viewTop < row.LayoutPosition + row.LayoutHeight;
                if (isRowLoaded && !isRowVisible)
                {
                    DetachUi(row);
                }
            }

            foreach (var row in _activeRows)
            {
                var isRowLoaded = row.IsAttached;
                var isRowVisible = viewBottom > row.LayoutPosition && viewTop < row.LayoutPosition + row.LayoutHeight;

                if (isRowVisible && !isRowLoaded)
                {
                    AttachUi(row);
                }

                if (isRowVisible)
                {
                    var rowTop = row.LayoutPosition - viewTop;

                    var locals = new RectLocals();
                    locals.AnchorMin.x = 0;
                    locals.AnchorMax.x = 1;
                    // Anchors stretch the row across the content width. The width is then reduced
                    // by the indent and the row is shifted right by the same amount.
                    locals.SizeDelta.x = -row.LayoutIndent;
                    locals.AnchoredPosition.x = row.LayoutIndent;
                    locals.SetRect(VertAnchor.Top, VertEdge.Top,
                        rowTop, row.LayoutHeight);

                    row.Ui.GetRoot<RectTransform>().SetLocals(locals);
                }
            }
        }

        void AttachUi(ViewRow row)
        {
            Assert.That(!row.IsAttached);

            var pool = _uiPool[_rowFactory];
            // Reuses a pooled object when one exists and otherwise creates a new one under the
            // content panel. Label text and the click handler are rebound each time, because
            // pooled objects carry the previous row's state.
            row.Ui = pool.Count > 0
                ? pool.Pop()
                : _rowFactory.Create(_contentPanel.transform);

            row.Ui.Root.SetActive(true);
            row.UiLabel.text = row.Option;
            row.UiButton.MouseClick += RowMouseClick;
        }

        void DetachUi(ViewRow row)
        {
            // The click handler is removed before pooling so a reused object never reports clicks
            // for its old row. Clearing Ui is what makes IsAttached false.
            Assert.That(row.IsAttached);

            var pool = _uiPool[_rowFactory];
            row.UiButton.MouseClick -= RowMouseClick;
            row.Ui.Root.SetActive(false);
            pool.Push(row.Ui);
            row.Ui = null;
        }

        class ViewRow
        {
            public string Option;
            public float LayoutIndent;
            public float LayoutPosition;
            public float LayoutHeight;
            public UiObjectRegistry Ui;

            public bool IsAttached { get { return Ui != null; } }
            public MgImage UiBackground { get { return Ui.Get<MgImage>("RowBackground"); } }
            public MgText UiLabel { get { return Ui.Get<MgText>("Label"); } }
            public MgButton UiButton { get { return Ui.Get<MgButton>("Button"); } }
            public MgImage UiButtonBackground { get { return Ui.Get<MgImage>("ButtonBackground"); } }
        }

        public class Factory : PlaceholderFactory<PopupContextMenu> { }
    }
}
