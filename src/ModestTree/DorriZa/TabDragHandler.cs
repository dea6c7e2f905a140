/*
 * Lets a tab be dragged and dropped to rearrange the dock. Two overlay panels of drop buttons are
 * built once: a global one that Tick stretches over the whole dock during a drag, and a local one
 * that Tick places over the tab group under the mouse. Starting a drag on a tab button records its
 * window, and dropping on a panel button parses that button's name into _insertType. Ending the
 * drag then moves the window, or with Alt clones it, into the place that type names.
 * _insertDragWindow, _dropTabGroup and _insertType form the shared drag state and are reset at
 * every drag start and end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class TabDragHandler : IInitializable, IDisposable, ITickable
    {
        const string TagId = "MwTabDragHandler";

        readonly DockNodeFactory _dockNodeFactory;
        readonly WindowManager _windowManager;
        readonly MgInputManager _inputManager;
        readonly DockRoot _dockRoot;
        readonly UiBuilder _uiBuilder;
        readonly EventManager _eventManager;
        readonly TabButtonRegistry _tabButtonRegistry;

        /// <summary>
        /// Window of the tab being dragged. It is null when no drag is in progress, which keeps
        /// both panels hidden.
        /// </summary>
        IWindow _insertDragWindow;
        RectTransform _insertGlobalPanel;
        RectTransform _insertLocalPanel;
        /// <summary>
        /// Tab group the local panel covers. It is refreshed every Tick during a drag and is the
        /// target of local inserts.
        /// </summary>
        DockTabGroup _dropTabGroup;
        /// <summary>
        /// Invalid means no drop button has been chosen, in which case ending the drag changes
        /// nothing.
        /// </summary>
        WindowDockInsert _insertType = WindowDockInsert.Invalid;

        readonly List<TabView> _watchedTabs = new List<TabView>();

        public TabDragHandler(
            TabButtonRegistry buttonRegistry,
            EventManager eventManager,
            UiBuilder uiBuilder,
            DockRoot dockRoot,
            MgInputManager inputManager,
            WindowManager windowManager,
            DockNodeFactory dockNodeFactory)
        {
            _dockNodeFactory = dockNodeFactory;
            _windowManager = windowManager;
            _inputManager = inputManager;
            _dockRoot = dockRoot;
            _uiBuilder = uiBuilder;
            _eventManager = eventManager;
            _tabButtonRegistry = buttonRegistry;
        }

        public void Initialize()
        {
            // Global
            var insertGlobal = _uiBuilder.BuildUi(new UiKeyPair(
                "WindowDockDecorations", "InsertGlobal"));
            _insertGlobalPanel = insertGlobal.GetRoot<RectTransform>();
            // Both panels live under the dock's content panel; Tick later sizes them from dock
            // bounds.
            _insertGlobalPanel.SetParent(_dockRoot.ContentPanel.RectTransform);
            InitializeInsertPanel(_insertGlobalPanel.gameObject);

            // Local
            var insertLocal = _uiBuilder.BuildUi(new UiKeyPair(
                "WindowDockDecorations", "InsertLocal"));
            _insertLocalPanel = insertLocal.GetRoot<RectTransform>();
            _insertLocalPanel.SetParent(_dockRoot.ContentPanel.RectTransform);
            InitializeInsertPanel(_insertLocalPanel.gameObject);

            _tabButtonRegistry.TabAdded += _eventManager.Add<TabView>(OnTabAdded);
            _tabButtonRegistry.TabRemoved += _eventManager.Add<TabView>(OnTabRemoved);
        }

        void OnPopupButtonDestEnter(MgDragEnterArgs args)
        {
            // Only marks the enter as handled; nothing is chosen until a drop happens.
            args.Use();
        }

        void OnPopupButtonDestDrop(MgDragDropArgs args)
        {
            args.Use();
            // Each drop button's name must equal a WindowDockInsert member, ignoring case, and
            // Enum.Parse throws for any other name. The parsed value is what OnTabDragEnd later
            // acts on.
            _insertType = (WindowDockInsert)Enum.Parse(
                typeof(WindowDockInsert), args.DragDest.Name, true);
        }

        void InitializeInsertPanel(GameObject gameObject)
        {
            // Panels start hidden, and Tick shows them only while a drag is in progress.
            gameObject.SetActive(false);
            foreach (var b in gameObject.GetComponentsInChildren<MgButton>())
            {
                // Every MgButton under the panel becomes a drop target, so a button with a
                // suitable name adds an insert option.
                b.DragDestDrop += _eventManager.Add<MgDragDropArgs>(OnPopupButtonDestDrop);
                b.DragDestEnter += _eventManager.Add<MgDragEnterArgs>(OnPopupButtonDestEnter);
            }
        }

        void DisposeInsertPanel(GameObject gameObject)
        {
            foreach (var b in gameObject.GetComponentsInChildren<MgButton>())
            {
                b.DragDestDrop -= _eventManager.Remove<MgDragDropArgs>(OnPopupButtonDestDrop);
                b.DragDestEnter -= _eventManager.Remove<MgDragEnterArgs>(OnPopupButtonDestEnter);
            }
        }

        public void Dispose()
        {
            DisposeInsertPanel(_insertGlobalPanel.gameObject);
            DisposeInsertPanel(_insertLocalPanel.gameObject);

            _tabButtonRegistry.TabAdded -= _eventManager.Remove<TabView>(OnTabAdded);
            _tabButtonRegistry.TabRemoved -= _eventManager.Remove<TabView>(OnTabRemoved);
            // The list is copied first because UnlistenToTab removes from _watchedTabs.
            foreach (var tab in _watchedTabs.ToList())
            {
                UnlistenToTab(tab);
            }
            _eventManager.Dispose();
        }

        public void Tick()
        {
            // Each Tick hides both panels and shows them again only if a drag is still active, so
            // they vanish on the first frame after the drag ends.
            UpdateGlobalDragPanel();
            UpdateLocalDragPanel();
        }

        void UpdateGlobalDragPanel()
        {
            // Hide by default
            _insertGlobalPanel.gameObject.SetActive(false);
            if (_insertDragWindow != null)
            {
                _insertGlobalPanel.gameObject.SetActive(true);
                // The global panel starts at offset 0 from the top-left and takes the dock's full
                // width and height.
                _insertGlobalPanel.SetRect(
                    HorzAnchor.Left, HorzEdge.Left, 0,
                    _dockRoot.DockBounds.width);

                _insertGlobalPanel.SetRect(
                    VertAnchor.Top, VertEdge.Top, 0,
                    _dockRoot.DockBounds.height);
            }
        }

        void UpdateLocalDragPanel()
        {
            _insertLocalPanel.gameObject.SetActive(false);
            if (_insertDragWindow != null)
            {
                // Writing _dropTabGroup here makes the target of a local insert the group found
                // under the mouse on the last Tick before the drop.
                _dropTabGroup = TryGetDockGroupUnderMouse();
                if (_dropTabGroup != null)
                {
                    var rect = _dropTabGroup.DockBounds;
                    _insertLocalPanel.gameObject.SetActive(true);
                    // Placed over the group's DockBounds. Example: a group at x 200, y 0 with
                    // width 400 and height 300 gives a panel with left edge 200 and width 400, top
                    // edge 0 and height 300.
                    _insertLocalPanel.SetRect(
                        HorzAnchor.Left, HorzEdge.Left, rect.x,
                        rect.width);

                    _insertLocalPanel.SetRect(
                        VertAnchor.Top, VertEdge.Top, rect.y,
                        rect.height);
                }
            }
        }

        DockTabGroup TryGetDockGroupUnderMouse()
        {
            // We need this in case DropTabGroup is updated to a value that's not under the mouse
            if (_inputManager.EventBubbleChain.Contains(_insertLocalPanel.GetComponent<MgMonoControl>()))
            {
                // While the mouse is over the local panel, the panel covers the group below it, so
                // the group found earlier is kept.
                return _dropTabGroup;
            }
            // Otherwise takes the first control in the bubble chain whose MainTag is a
            // DockTabGroup. The result is null when no group is in the chain, and then the local
            // panel stays hidden.
            return _inputManager.EventBubbleChain.Select(x => x.MainTag as DockTabGroup).Where(x => x != null).FirstOrDefault();
        }

        void OnTabAdded(TabView tab)
        {
            ListenToTab(tab);
        }

        void OnTabRemoved(TabView tab)
        {
            UnlistenToTab(tab);
        }

        void ListenToTab(TabView tab)
        {
            // A tab may be listened to only once; a second ListenToTab for the same tab fails this
            // assert.
            Assert.That(!_watchedTabs.Contains(tab));
            _watchedTabs.Add(tab);
            tab.Button.DragSourceStart += _eventManager.Add<MgDragStartArgs>(OnTabDragStart);
            tab.Button.DragSourceEnd += _eventManager.Add<MgDragEndArgs>(OnTabDragEnd);
        }

        void UnlistenToTab(TabView tab)
        {
            _watchedTabs.RemoveWithConfirm(tab);
            tab.Button.DragSourceStart -= _eventManager.Remove<MgDragStartArgs>(OnTabDragStart);
            tab.Button.DragSourceEnd -= _eventManager.Remove<MgDragEndArgs>(OnTabDragEnd);
        }

        void OnTabDragStart(MgDragStartArgs args)
        {
            // Uses the start event with DragDest and DragDestDrop as the accepted methods for this
            // drag.
            args.Use(null, MgDragAcceptMethods.DragDest | MgDragAcceptMethods.DragDestDrop);
            _insertDragWindow = GetWindowForTabButton(args.DragSource.As<MgMonoControl>());
            // Clears any target left from an earlier drag, so only a drop made during this drag
            // counts.
            _dropTabGroup = null;
            _insertType = WindowDockInsert.Invalid;
        }

        /// <summary>
        /// Finds the window by comparing the control with each registered tab's button; a control
        /// that belongs to no tab throws.
        /// </summary>
        IWindow GetWindowForTabButton(MgMonoControl control)
        {
            foreach (var b in _tabButtonRegistry.AllTabs)
            {
                if(b.Button == control)
                {
                    return b.Window;
                }
            }
            throw Assert.CreateException();
        }

        void OnTabDragEnd(MgDragEndArgs args)
        {
            // Only a drop on a panel button sets _insertType, so a drag released anywhere else
            // leaves the layout untouched.
            if (_insertType != WindowDockInsert.Invalid)
            {
                // If dragging a pinned window, close the pin before moving
                _dockRoot.CloseActivePin();

                Assert.IsNotNull(_insertDragWindow);
                // A window that cannot be cloned is moved even when Alt is held.
                if (args.IsAltDown && _insertDragWindow.IsCloneable)
                {
                    PerformInsert(_dropTabGroup, _insertDragWindow.Clone());
                    // We don't detach because we are cloning
                    // (e.g. simulation doesn't cut the camera from the game, it just clones it)
                }
                else
                {
                    // Detaching first takes the window out of its old place before PerformInsert
                    // adds it to the new one.
                    _dockRoot.DetachWindow(_insertDragWindow);
                    PerformInsert(_dropTabGroup, _insertDragWindow);
                }

                // The dock is compacted and the layout invalidated once for each completed drop,
                // after the tree has its final shape.
                _dockRoot.OptimizeDockLayout();
                _windowManager.InvalidateLayout();
            }
            // Reset whether or not a drop happened, which also hides both panels on the next Tick.
            _insertDragWindow = null;
            _dropTabGroup = null;
            _insertType = WindowDockInsert.Invalid;
        }

        /// <summary>
        /// splitNode is the tab group under the local panel and is read only by the Local types;
        /// the Global and pin types ignore it.
        /// </summary>
        public void PerformInsert(DockTabGroup splitNode, IWindow window)
        {
            if (_insertType == WindowDockInsert.LocalFill)
            {
                splitNode.AddWindow(window);
                // Selects the last index, WindowCount - 1; with three windows after the add, that
                // is index 2.
                splitNode.SelectedWindow = splitNode.WindowCount - 1;
            }
            else if (_insertType == WindowDockInsert.GlobalPinLeft)
            {
                // Pins on all four sides are added with the same fixed size of 150.
                _dockRoot.AddLeftPin(window, 150);
            }
            else if (_insertType == WindowDockInsert.GlobalPinRight)
            {
                _dockRoot.AddRightPin(window, 150);
            }
            else if (_insertType == WindowDockInsert.GlobalPinBottom)
            {
                _dockRoot.AddBottomPin(window, 150);
            }
            else if (_insertType == WindowDockInsert.GlobalPinTop)
            {
                _dockRoot.AddTopPin(window, 150);
            }
            else
            {
                // This tab will be the node we insert
                var insertTabGroup = _dockNodeFactory.CreateTabGroup();
                // All remaining types put the window into a new tab group of its own.
                insertTabGroup.AddWindow(window);

                // If it's the first
                if (_dockRoot.RootNode == null)
                {
                    // With an empty dock, the new group becomes the root whatever the insert type,
                    // so no split is made and splitNode is not read.
                    _dockRoot.RootNode = insertTabGroup;
                }
                else
                {
                    var existingDockNode = _dockRoot.RootNode;

                    if (_insertType == WindowDockInsert.GlobalDockLeft)
                    {
                        // Global docks clear the root and build a span with the new group on the
                        // chosen side and the old tree as Fill. That span becomes the new root, so
                        // the old tree is kept as a child rather than lost.
                        _dockRoot.RootNode = null;
                        var splitNodeX = _dockNodeFactory.CreateHorizontalSpan();
                        splitNodeX.AddLeft(insertTabGroup);
                        splitNodeX.Fill = existingDockNode;
                        _dockRoot.RootNode = splitNodeX;
                    }
                    else if (_insertType == WindowDockInsert.GlobalDockRight)
                    {
                        _dockRoot.RootNode = null;
                        var splitNodeX = _dockNodeFactory.CreateHorizontalSpan();
                        splitNodeX.AddRight(insertTabGroup);
                        splitNodeX.Fill = existingDockNode;
                        _dockRoot.RootNode = splitNodeX;
                    }
                    else if (_insertType == WindowDockInsert.GlobalDockTop)
                    {
                        _dockRoot.RootNode = null;
                        var splitNodeX = _dockNodeFactory.CreateVerticalSpan();
                        splitNodeX.AddTop(insertTabGroup);
                        splitNodeX.Fill = existingDockNode;
                        _dockRoot.RootNode = splitNodeX;
                    }
                    else if (_insertType == WindowDockInsert.GlobalDockBottom)
                    {
                        _dockRoot.RootNode = null;
                        var splitNodeX = _dockNodeFactory.CreateVerticalSpan();
                        splitNodeX.AddBottom(insertTabGroup);
                        splitNodeX.Fill = existingDockNode;
                        _dockRoot.RootNode = splitNodeX;
                    }
                    else if (_insertType == WindowDockInsert.LocalDockLeft)
                    {
                        var splitNodeX = _dockNodeFactory.CreateHorizontalSpan();
                        // Local docks give the new span the drop group's bounds and put the span
                        // in the group's place in its parent. The group then sits as Fill beside
                        // the new one, so splitNode must have a DockParent.
                        splitNodeX.DockBounds = splitNode.DockBounds;
                        // No point in keeping this
                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddLeft(insertTabGroup);
                        splitNodeX.Fill = splitNode;
                    }
                    else if (_insertType == WindowDockInsert.LocalDockRight)
                    {
                        var splitNodeX = _dockNodeFactory.CreateHorizontalSpan();
                        splitNodeX.DockBounds = splitNode.DockBounds;
                        // No point in keeping this
                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddRight(insertTabGroup);
                        splitNodeX.Fill = splitNode;
                    }
                    else if (_insertType == WindowDockInsert.LocalDockTop)
                    {
                        var splitNodeX = _dockNodeFactory.CreateVerticalSpan();
                        splitNodeX.DockBounds = splitNode.DockBounds;
                        // No point in keeping this
                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddTop(insertTabGroup);
                        splitNodeX.Fill = splitNode;
                    }
                    else if (_insertType == WindowDockInsert.LocalDockBottom)
                    {
                        var splitNodeX = _dockNodeFactory.CreateVerticalSpan();
                        splitNodeX.DockBounds = splitNode.DockBounds;
                        // No point in keeping this
                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddBottom(insertTabGroup);
                        splitNodeX.Fill = splitNode;
                    }
                    else if (_insertType == WindowDockInsert.LocalSplitLeft)
                    {
                        // Local splits use a flow node and give each child half of the group's
                        // bounds. Example: bounds at x 0, y 0 with width 400 and height 300 give
                        // the new group x 0 and width 200 and the old group x 200 and width 200,
                        // both with height 300.
                        var splitNodeX = _dockNodeFactory.CreateHorizontalFlow();
                        var bounds = splitNode.DockBounds;
                        splitNodeX.DockBounds = bounds;

                        Rect left, right;
                        SplitHorizontal(bounds, out left, out right);
                        insertTabGroup.DockBounds = left;
                        splitNode.DockBounds = right;

                        // Bounds are set before ReplaceChild, and children are added in
                        // left-to-right order, with the new group first for SplitLeft.
                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddChild(insertTabGroup);
                        splitNodeX.AddChild(splitNode);
                    }
                    else if (_insertType == WindowDockInsert.LocalSplitRight)
                    {
                        var splitNodeX = _dockNodeFactory.CreateHorizontalFlow();
                        var bounds = splitNode.DockBounds;
                        splitNodeX.DockBounds = bounds;

                        Rect left, right;
                        SplitHorizontal(bounds, out left, out right);
                        splitNode.DockBounds = left;
                        insertTabGroup.DockBounds = right;

                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        // The mirror of SplitLeft: the old group keeps the left half and is added
                        // first.
                        splitNodeX.AddChild(splitNode);
                        splitNodeX.AddChild(insertTabGroup);
                    }
                    else if (_insertType == WindowDockInsert.LocalSplitTop)
                    {
                        var splitNodeX = _dockNodeFactory.CreateVerticalFlow();
                        var bounds = splitNode.DockBounds;
                        splitNodeX.DockBounds = bounds;

                        Rect left, right;
                        // Top and bottom splits halve the height; left receives the top half and
                        // right the bottom half.
                        SplitVertical(bounds, out left, out right);
                        // For SplitTop the new group takes the top half: with height 300 it gets y
                        // 0 and height 150, and the old group gets y 150 and height 150.
                        insertTabGroup.DockBounds = left;
                        splitNode.DockBounds = right;

                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddChild(insertTabGroup);
                        splitNodeX.AddChild(splitNode);
                    }
                    else if (_insertType == WindowDockInsert.LocalSplitBottom)
                    {
                        var splitNodeX = _dockNodeFactory.CreateVerticalFlow();
                        var bounds = splitNode.DockBounds;
                        splitNodeX.DockBounds = bounds;

                        Rect left, right;
                        SplitVertical(bounds, out left, out right);
                        // Here the old group keeps the top half and the new group goes below it.
                        splitNode.DockBounds = left;
                        insertTabGroup.DockBounds = right;

                        splitNode.DockParent.ReplaceChild(splitNode, splitNodeX);

                        splitNodeX.AddChild(splitNode);
                        splitNodeX.AddChild(insertTabGroup);
                    }
                    else
                    {
                        // Reached by Invalid or by any WindowDockInsert value not handled above.
                        throw Assert.CreateException();
                    }
                }
            }
        }

        /// <summary>
        /// Halves the width only. Example: a rect at x 100 with width 300 gives left x 100 and
        /// width 150 and right x 250 and width 150; y and height stay the same.
        /// </summary>
        static void SplitHorizontal(Rect rect, out Rect left, out Rect right)
        {
            var half = rect.width / 2.0f;
            left = new Rect(rect.x, rect.y, half, rect.height);
            right = new Rect(rect.x + half, rect.y, half, rect.height);
        }

        /// <summary>
        /// Splits only the height in two equal halves; the width and x stay as they were.
        /// </summary>
        static void SplitVertical(Rect rect, out Rect top, out Rect bottom)
        {
            var half = rect.height / 2.0f;
            top = new Rect(rect.x, rect.y, rect.width, half);
            bottom = new Rect(rect.x, rect.y + half, rect.width, half);
        }

        /// <summary>
        /// Zenject placeholder factory for creating TabDragHandler instances.
        /// </summary>
        public class Factory : PlaceholderFactory<TabDragHandler>
        {
        }
    }
}
