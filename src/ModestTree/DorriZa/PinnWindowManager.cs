/*
 * Manages windows pinned to the four edges of a dock area: each edge keeps a list of pinned
 * windows, a matching list of tab buttons and a tab group strip, and at most one pin at a time is
 * open as a popup over the content. Initialize builds the tab groups, the popup with its
 * translucent click-blocking background, and two resize splitters. UpdatePopupTabs keeps each
 * edge's tab list as long as its pin list, and PerformDockLayout then positions the strips, tabs,
 * popup, pinned windows and splitter from those lists. Tab clicks, drag hovers and clicks on the
 * background change _activePin and call InvalidateLayout, and splitter drags change the open pin's
 * size.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using Zenject;
using UniRx;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Holds the pin and tab state for all four edges; every pin list must sit beside a tab list of
    /// equal length when PerformDockLayout runs, because the layout loops index both lists with the
    /// same index.
    /// </summary>
    public class PinnWindowManager
    {
        readonly CommonWindowSettings _commonSettings;
        readonly DockSplitterHelper _splitterHelper;
        readonly Settings _settings;
        readonly CursorManager _cursorManager;
        readonly DockSplitterFactory _splitterFactory;
        readonly EventManager _eventManager;
        readonly TabGroupRegistry _tabGroupRegistry;
        readonly WindowManager _windowManager;
        readonly TabButtonRegistry _tabButtonRegistry;
        readonly ILocalizer _localizer;

        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// Lower bound applied during splitter drags to the width of left and right pins and to
            /// the height of top and bottom pins.
            /// </summary>
            public float MinPinHeight;
        }

        /// <summary>
        /// One pinned window; for left and right pins only Bounds.width is chosen by the user, and
        /// for top and bottom pins only Bounds.height, while PerformDockLayout recomputes the other
        /// components on every layout.
        /// </summary>
        public class PinnedWindow
        {
            public IWindow Window;
            /// <summary>
            /// Relative to the popup rectangle: PerformDockLayout lays each window out inside
            /// _popup with these bounds, so an x of 0 means the left edge of the fill area.
            /// </summary>
            public Rect Bounds;
        }

        // Should only be active if it is currently in the layout
        PinnedWindow _activePin;

        /// <summary>
        /// Pins per edge in tab order; index i here matches index i in the tab list of the same
        /// edge.
        /// </summary>
        readonly List<PinnedWindow> _leftPins = new List<PinnedWindow>();
        readonly List<PinnedWindow> _rightPins = new List<PinnedWindow>();
        readonly List<PinnedWindow> _bottomPins = new List<PinnedWindow>();
        readonly List<PinnedWindow> _topPins = new List<PinnedWindow>();

        /// <summary>
        /// Tab buttons allocated from _tabButtonRegistry, grown and shrunk by UpdatePopupTabs to
        /// follow the pin counts above.
        /// </summary>
        readonly List<TabView> _leftTabs = new List<TabView>();
        readonly List<TabView> _rightTabs = new List<TabView>();
        readonly List<TabView> _topTabs = new List<TabView>();
        readonly List<TabView> _bottomTabs = new List<TabView>();

        /// <summary>
        /// Strips that hold the tabs of each edge; they stay hidden while their edge has no pins.
        /// </summary>
        TabGroupView _leftTabGroup;
        TabGroupView _rightTabGroup;
        TabGroupView _topTabGroup;
        TabGroupView _bottomTabGroup;

        /// <summary>
        /// The horizontal splitter resizes left and right pins by x and the vertical splitter
        /// resizes top and bottom pins by y; at most one of them is shown, next to the open pin.
        /// </summary>
        MgGraphic _horizontalSplitter;
        MgGraphic _verticalSplitter;

        /// <summary>
        /// Container parented to the content area in which pinned windows are laid out; it is shown
        /// only while a pin is open.
        /// </summary>
        MgMonoControl _popup;
        MgImage _popupBackground;

        /// <summary>
        /// Owns the UniRx stream subscriptions so that Dispose can end them all with one Flush.
        /// </summary>
        readonly DisposeGroup _subs = new DisposeGroup();

        /// <summary>
        /// Canvas position from the previous drag tick; each tick applies only the change since
        /// this point and then replaces it, so resizing is incremental.
        /// </summary>
        Vector2 _dragLastRaycastCanvasPos;

        /// <summary>
        /// Either flag keeps the resize cursor on, so the cursor stays a resize arrow while
        /// dragging even after the mouse leaves the thin splitter.
        /// </summary>
        bool _isMouseOverSplitter;
        bool _isDraggingSplitter;

        /// <summary>
        /// Tab button currently hovered during a drag, with the seconds spent over it;
        /// OnTabButtonDragTick opens its pin once the time passes DragSelectTime.
        /// </summary>
        MgButton _currentDragButton;
        float _dragTabElapsed;

        public PinnWindowManager(
            WindowManager windowManager,
            TabButtonRegistry tabButtonRegistry,
            ILocalizer localizer,
            TabGroupRegistry tabGroupRegistry,
            EventManager eventManager,
            DockSplitterFactory splitterFactory,
            CursorManager cursorManager,
            Settings settings,
            DockSplitterHelper splitterHelper,
            CommonWindowSettings commonSettings)
        {
            _commonSettings = commonSettings;
            _splitterHelper = splitterHelper;
            _settings = settings;
            _cursorManager = cursorManager;
            _splitterFactory = splitterFactory;
            _eventManager = eventManager;
            _tabGroupRegistry = tabGroupRegistry;
            _windowManager = windowManager;
            _localizer = localizer;
            _tabButtonRegistry = tabButtonRegistry;
        }

        public TabGroupView LeftTabGroup
        {
            get { return _leftTabGroup; }
        }

        public TabGroupView RightTabGroup
        {
            get { return _rightTabGroup; }
        }

        public TabGroupView TopTabGroup
        {
            get { return _topTabGroup; }
        }

        public TabGroupView BottomTabGroup
        {
            get { return _bottomTabGroup; }
        }

        /// <summary>
        /// Closing only clears the open pin; the popup, the window and the splitter are hidden by
        /// the next PerformDockLayout, which InvalidateLayout requests.
        /// </summary>
        public void CloseActivePin()
        {
            _activePin = null;
            _windowManager.InvalidateLayout();
        }

        /// <summary>
        /// Each pin property returns the live list rather than a copy, so changes made through it
        /// are seen by layout right away but create no tab buttons until UpdatePopupTabs runs.
        /// </summary>
        public List<PinnedWindow> LeftPins
        {
            get { return _leftPins; }
        }

        public List<PinnedWindow> RightPins
        {
            get { return _rightPins; }
        }

        public List<PinnedWindow> BottomPins
        {
            get { return _bottomPins; }
        }

        public List<PinnedWindow> TopPins
        {
            get { return _topPins; }
        }

        /// <summary>
        /// Registered on every tab group background and on the popup background, so a click
        /// anywhere outside the open window and outside a tab closes the pin.
        /// </summary>
        void ClickBlockerMouseDown(MgMouseDownArgs args)
        {
            _activePin = null;
            _windowManager.InvalidateLayout();
        }

        /// <summary>
        /// Must run before PerformDockLayout, UpdatePopupTabs or Dispose, since all of them use the
        /// tab groups, popup and splitters created here.
        /// </summary>
        public void Initialize(RectTransform layout, RectTransform content)
        {
            // Each group is hidden until PerformDockLayout finds pins on its edge; SetParent with
            // false keeps the group's local layout values instead of its world position.
            _leftTabGroup = _tabGroupRegistry.Alloc(TabGroupTypes.PinLeftGroup).View;
            _leftTabGroup.Background.MouseDown += _eventManager.Add<MgMouseDownArgs>(ClickBlockerMouseDown);
            _leftTabGroup.RectTransform.gameObject.SetActive(false);
            _leftTabGroup.RectTransform.SetParent(layout, false);

            _rightTabGroup = _tabGroupRegistry.Alloc(TabGroupTypes.PinRightGroup).View;
            _rightTabGroup.Background.MouseDown += _eventManager.Add<MgMouseDownArgs>(ClickBlockerMouseDown);
            _rightTabGroup.RectTransform.gameObject.SetActive(false);
            _rightTabGroup.RectTransform.SetParent(layout, false);

            _bottomTabGroup = _tabGroupRegistry.Alloc(TabGroupTypes.PinBottomGroup).View;
            _bottomTabGroup.Background.MouseDown += _eventManager.Add<MgMouseDownArgs>(ClickBlockerMouseDown);
            _bottomTabGroup.RectTransform.gameObject.SetActive(false);
            _bottomTabGroup.RectTransform.SetParent(layout, false);

            _topTabGroup = _tabGroupRegistry.Alloc(TabGroupTypes.PinTopGroup).View;
            _topTabGroup.Background.MouseDown += _eventManager.Add<MgMouseDownArgs>(ClickBlockerMouseDown);
            _topTabGroup.RectTransform.gameObject.SetActive(false);
            _topTabGroup.RectTransform.SetParent(layout, false);

            // The popup game object gets an MgGraphic so the MgUiControl added next has a graphic
            // to work with, and it is parented to content rather than layout so it covers the dock
            // content.
            var popupGameObject = new GameObject("Popup");
            popupGameObject.AddComponent<MgGraphic>();
            _popup = popupGameObject.AddComponent<MgUiControl>();
            _popup.RectTransform.SetParent(content, false);

            // The background fills the whole popup at ten percent white alpha, dims the content
            // behind an open pin, and closes the pin when it is clicked or when a drag enters it.
            var popupBackgroundObject = new GameObject("PopupBackgroundBackground");
            popupBackgroundObject.transform.SetParent(_popup.RectTransform, false);
            _popupBackground = popupBackgroundObject.AddComponent<MgImage>();
            _popupBackground.color = new Color(1, 1, 1, 0.1f);
            _popupBackground.RectTransform.FillToParent();
            _popupBackground.MouseDown += _eventManager.Add<MgMouseDownArgs>(ClickBlockerMouseDown);
            _popupBackground.DragDestEnterStream.Subscribe(OnDragEnterPopupBackground).AddTo(_subs);

            // Both splitters sit under content as siblings of the popup, not children of it, so
            // Dispose has to destroy them on their own.
            _horizontalSplitter = _splitterFactory.Create("FlowHorizontalSplitter_Panel");
            _horizontalSplitter.RectTransform.SetParent(content, false);

            _verticalSplitter = _splitterFactory.Create("FlowVerticalSplitter_Panel");
            _verticalSplitter.RectTransform.SetParent(content, false);

            ObserveSplitter(_horizontalSplitter);
            ObserveSplitter(_verticalSplitter);

            // Both start hidden; UpdateSplitterLayout shows at most one when a pin is open.
            _verticalSplitter.gameObject.SetActive(false);
            _horizontalSplitter.gameObject.SetActive(false);
        }

        void OnDragEnterPopupBackground(MgDragEnterArgs args)
        {
            // Ignore drags over the splitters since this is annoying
            // when splitters are hanging over the edge of the screen
            if (args.DragSource != _horizontalSplitter
                && args.DragSource != _verticalSplitter)
            {
                CloseActivePin();
            }
        }

        /// <summary>
        /// Every handler receives the splitter itself, but the handlers tell left and right from
        /// top and bottom by the edge list holding _activePin, not by which splitter fired.
        /// </summary>
        void ObserveSplitter(MgGraphic splitter)
        {
            splitter.MouseDownStream.Subscribe(x => OnSplitterMouseDown(x, splitter)).AddTo(_subs);
            splitter.DragSourceTickStream.Subscribe(x => OnSplitterDragTick(x, splitter)).AddTo(_subs);
            splitter.MouseEnterStream.Subscribe(x => OnSplitterMouseEnter(x, splitter)).AddTo(_subs);
            splitter.MouseExitStream.Subscribe(x => OnSplitterMouseExit(x, splitter)).AddTo(_subs);
            splitter.DragSourceEndStream.Subscribe(x => OnSplitterDragEnd(x, splitter)).AddTo(_subs);
        }

        /// <summary>
        /// Chooses a horizontal resize cursor for left and right pins and a vertical one otherwise;
        /// the assert requires that, while a splitter is hovered or dragged, the open pin is on one
        /// of the four edges.
        /// </summary>
        void UpdateCursor()
        {
            if (_isMouseOverSplitter || _isDraggingSplitter)
            {
                if (_leftPins.Contains(_activePin) || _rightPins.Contains(_activePin))
                {
                    _cursorManager.ActiveCursor = CursorManager.CursorTypes.ResizeHorizontal;
                }
                else
                {
                    Assert.That(_topPins.Contains(_activePin) || _bottomPins.Contains(_activePin));
                    _cursorManager.ActiveCursor = CursorManager.CursorTypes.ResizeVertical;
                }
            }
            else
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.Normal;
            }
        }

        /// <summary>
        /// Marking the event used stops the enter from also reaching controls under the splitter.
        /// </summary>
        void OnSplitterMouseEnter(MgMouseEnterArgs args, MgGraphic splitter)
        {
            args.Use();

            _isMouseOverSplitter = true;

            UpdateCursor();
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
        /// UseForDrag makes this splitter the drag source, so its DragSourceTick and DragSourceEnd
        /// streams fire from here on; the starting mouse position is stored as the base for the
        /// first delta.
        /// </summary>
        void OnSplitterMouseDown(MgMouseDownArgs args, MgGraphic splitter)
        {
            args.UseForDrag();

            _dragLastRaycastCanvasPos = args.GetMouseCanvasPosition(splitter.MgCanvas);
            _isDraggingSplitter = true;

            UpdateCursor();
        }

        /// <summary>
        /// Resizes the open pin by the mouse movement since the previous tick and requests a new
        /// layout each time.
        /// </summary>
        void OnSplitterDragTick(MgDragTickArgs args, MgGraphic splitter)
        {
            UpdateCursor();

            var currentRaycastCanvasPos = args.TryGetMouseCanvasPosition(splitter.MgCanvas);

            if (!currentRaycastCanvasPos.HasValue)
            {
                // This will happen if the mouse is no longer over the canvas
                // We can ignore it at the moment since it is possible the
                // mouse will return to this canvas (OnMouseTick is called
                // even if the mouse does not leave/enter the control)
                return;
            }

            // Left and right pins change width from the x movement; top and bottom pins change
            // height from the y movement.
            if (_leftPins.Contains(_activePin) || _rightPins.Contains(_activePin))
            {
                var dx = currentRaycastCanvasPos.Value.x - _dragLastRaycastCanvasPos.x;
                _dragLastRaycastCanvasPos = currentRaycastCanvasPos.Value;

                // A right pin grows toward the left, so movement is subtracted: a width of 200
                // with the mouse going from x 500 to 490 gives dx -10 and a width of 210, while a
                // left pin with the same move would shrink to 190.
                if (_rightPins.Contains(_activePin))
                {
                    _activePin.Bounds.width -= dx;
                }
                else
                {
                    _activePin.Bounds.width += dx;
                }

                // The clamp uses MinPinHeight for widths too: with a minimum of 50, a width
                // dragged down to 40 is set back to 50.
                _activePin.Bounds.width = Mathf.Max(_settings.MinPinHeight, _activePin.Bounds.width);
            }
            else
            {
                Assert.That(_bottomPins.Contains(_activePin) || _topPins.Contains(_activePin));
                // If the mouse left the canvas, the early return above leaves the stored position
                // untouched, so the next valid tick measures from the last point seen on the
                // canvas.
                var dy = currentRaycastCanvasPos.Value.y - _dragLastRaycastCanvasPos.y;
                _dragLastRaycastCanvasPos = currentRaycastCanvasPos.Value;

                // A bottom pin grows as the mouse rises with y increasing, so dy of 20 turns a
                // height of 150 into 170; a top pin grows as the mouse moves down and shrinks by
                // the same dy.
                if (_bottomPins.Contains(_activePin))
                {
                    _activePin.Bounds.height += dy;
                }
                else
                {
                    _activePin.Bounds.height -= dy;
                }

                _activePin.Bounds.height = Mathf.Max(_settings.MinPinHeight, _activePin.Bounds.height);
            }

            // Bounds changes only show up once PerformDockLayout runs again and passes them to the
            // window.
            _windowManager.InvalidateLayout();
        }

        /// <summary>
        /// Must run once after Initialize; stream subscriptions end first so no splitter or
        /// background callback fires while objects are being freed.
        /// </summary>
        public void Dispose()
        {
            _subs.Flush();
            // Passing true shrinks every tab list to zero, unhooking and freeing each button,
            // which the asserts below then check.
            UpdatePopupTabs(true);

            Assert.That(_leftTabs.Count == 0);
            Assert.That(_rightTabs.Count == 0);
            Assert.That(_topTabs.Count == 0);
            Assert.That(_bottomTabs.Count == 0);

            // Pinned windows are owned here, so each one is disposed before the lists are cleared.
            foreach (var window in _leftPins.Concat(_rightPins).Concat(_bottomPins).Concat(_topPins))
            {
                window.Window.Dispose();
            }

            _leftPins.Clear();
            _rightPins.Clear();
            _bottomPins.Clear();
            _topPins.Clear();

            // Destroying the popup game object also destroys the background, since the background
            // is its child.
            _popupBackground.MouseDown -= _eventManager.Remove<MgMouseDownArgs>(ClickBlockerMouseDown);
            GameObject.Destroy(_popup.gameObject);

            _topTabGroup.Background.MouseDown -= _eventManager.Remove<MgMouseDownArgs>(ClickBlockerMouseDown);
            _tabGroupRegistry.Free(_topTabGroup);

            _bottomTabGroup.Background.MouseDown -= _eventManager.Remove<MgMouseDownArgs>(ClickBlockerMouseDown);
            _tabGroupRegistry.Free(_bottomTabGroup);

            _rightTabGroup.Background.MouseDown -= _eventManager.Remove<MgMouseDownArgs>(ClickBlockerMouseDown);
            _tabGroupRegistry.Free(_rightTabGroup);

            _leftTabGroup.Background.MouseDown -= _eventManager.Remove<MgMouseDownArgs>(ClickBlockerMouseDown);
            _tabGroupRegistry.Free(_leftTabGroup);

            // Disposing the event manager comes after every Remove above, so all handlers are
            // released before the manager goes.
            _eventManager.Dispose();

            GameObject.Destroy(_horizontalSplitter.gameObject);
            GameObject.Destroy(_verticalSplitter.gameObject);
        }

        /// <summary>
        /// Stretches the popup over the whole of the given bounds; PerformDockLayout later sets it
        /// to the fill area.
        /// </summary>
        public void PerformLayout(RectTransform container, Rect bounds)
        {
            _popup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, 0, bounds.width);
            _popup.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Bottom, 0, bounds.height);
        }

        /// <summary>
        /// Lays out the tab strips around the dock, the popup over the fill area, each pinned
        /// window inside the popup and then the splitter, in that order, since the splitter reads
        /// bounds written by the pin loops.
        /// </summary>
        public void PerformDockLayout(Rect fill, Rect dockBounds)
        {
            var isLeftActive = _leftPins.Count > 0;
            var isRightActive = _rightPins.Count > 0;
            var isTopActive = _topPins.Count > 0;
            var isBottomActive = _bottomPins.Count > 0;

            // The left and right strips are rotated 270 degrees, so their length is set to
            // fill.height and their rect height becomes their thickness across the screen.
            _leftTabGroup.RectTransform.gameObject.SetActive(isLeftActive);
            _leftTabGroup.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, fill.yMax);
            _leftTabGroup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, dockBounds.x, fill.height);
            _leftTabGroup.RectTransform.localRotation = Quaternion.Euler(0, 0, 270);

            _rightTabGroup.RectTransform.gameObject.SetActive(isRightActive);
            _rightTabGroup.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, fill.yMax);
            _rightTabGroup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, fill.xMax, fill.height);
            _rightTabGroup.RectTransform.localRotation = Quaternion.Euler(0, 0, 270);

            _bottomTabGroup.RectTransform.gameObject.SetActive(isBottomActive);
            _bottomTabGroup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, fill.x, fill.width);
            _bottomTabGroup.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Bottom, dockBounds.y);

            _topTabGroup.RectTransform.gameObject.SetActive(isTopActive);
            _topTabGroup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, fill.x, fill.width);
            // The top strip is placed so that its top edge meets dockBounds.yMax, which is why its
            // own height is subtracted.
            _topTabGroup.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, dockBounds.yMax - _topTabGroup.RectTransform.rect.height);

            // The popup is active only while a pin is open, which hides every pinned window
            // together when _activePin is null.
            _popup.gameObject.SetActive(_activePin != null);
            _popup.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, fill.x, fill.width);
            _popup.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Bottom, fill.y, fill.height);

            // Tabs are laid out from the left of the strip: widths of 80 and 90 with a spacing of
            // 4 put the tabs at x 0 and 84, and the next at 178.
            var buttonPosX = 0.0f;

            // Every pin's window is laid out on each pass, but only the open pin's window is made
            // active.
            for (int i = 0; i < _leftPins.Count; i++)
            {
                var tab = _leftTabs[i];
                var pin = _leftPins[i];

                var isActive = _activePin == pin;

                tab.Window = pin.Window;
                tab.Label.text = _localizer.Localize(pin.Window.Title);
                tab.Button.colors = isActive ? _leftTabGroup.ActiveTabColors : _leftTabGroup.DefaultTabColors;
                tab.Icon.sprite = pin.Window.TryGetIconSprite();
                tab.Icon.enabled = (tab.Icon.sprite != null);

                tab.RectTransform.SetParent(_leftTabGroup.TabsPanel, false);
                // Left and bottom tabs are aligned to the top of TabsPanel; right and top tabs are
                // aligned to its bottom.
                tab.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, buttonPosX);
                tab.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, _leftTabGroup.TabsPanel.rect.height - tab.RectTransform.rect.height);

                buttonPosX += tab.RectTransform.rect.width + _leftTabGroup.TabSpacing;

                // A left pin starts at the popup's left edge and spans the full fill height,
                // keeping the width set by the user or by a drag.
                pin.Bounds.x = 0;
                pin.Bounds.y = 0;
                pin.Bounds.height = fill.height;

                pin.Window.SetActive(isActive);
                pin.Window.PerformLayout(this, _popup.RectTransform, pin.Bounds);
            }

            buttonPosX = 0;
            for (int i = 0; i < _rightTabs.Count; i++)
            {
                var tab = _rightTabs[i];
                var pin = _rightPins[i];

                var isActive = _activePin == pin;

                tab.Window = pin.Window;
                tab.Label.text = _localizer.Localize(pin.Window.Title);
                tab.Button.colors = isActive ? _rightTabGroup.ActiveTabColors : _rightTabGroup.DefaultTabColors;
                tab.Icon.sprite = pin.Window.TryGetIconSprite();
                tab.Icon.enabled = (tab.Icon.sprite != null);

                tab.RectTransform.SetParent(_rightTabGroup.TabsPanel, false);
                tab.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, buttonPosX);
                tab.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Bottom, 0);

                buttonPosX += tab.RectTransform.rect.width + _rightTabGroup.TabSpacing;

                // A right pin is aligned to the right edge: with a fill width of 800 and a pin
                // width of 200, x becomes 600.
                pin.Bounds.x = fill.width - pin.Bounds.width;
                pin.Bounds.y = 0;
                pin.Bounds.height = fill.height;

                pin.Window.SetActive(isActive);
                pin.Window.PerformLayout(this, _popup.RectTransform, pin.Bounds);
            }

            buttonPosX = 0;
            for (int i = 0; i < _bottomTabs.Count; i++)
            {
                var tab = _bottomTabs[i];
                var pin = _bottomPins[i];

                var isActive = _activePin == pin;

                tab.Window = pin.Window;
                tab.Label.text = _localizer.Localize(pin.Window.Title);
                tab.Button.colors = isActive ? _bottomTabGroup.ActiveTabColors : _bottomTabGroup.DefaultTabColors;
                tab.Icon.sprite = pin.Window.TryGetIconSprite();
                tab.Icon.enabled = (tab.Icon.sprite != null);

                tab.RectTransform.SetParent(_bottomTabGroup.TabsPanel, false);
                tab.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, buttonPosX);
                tab.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, _bottomTabGroup.TabsPanel.rect.height - tab.RectTransform.rect.height);

                buttonPosX += tab.RectTransform.rect.width + _bottomTabGroup.TabSpacing;

                // A bottom pin starts at the popup's bottom edge, spans the full fill width, and
                // keeps its own height.
                pin.Bounds.x = 0;
                pin.Bounds.y = 0;
                pin.Bounds.width = fill.width;

                pin.Window.SetActive(isActive);
                pin.Window.PerformLayout(this, _popup.RectTransform, pin.Bounds);
            }

            buttonPosX = 0;
            for (int i = 0; i < _topTabs.Count; i++)
            {
                var tab = _topTabs[i];
                var pin = _topPins[i];

                var isActive = _activePin == pin;

                tab.Window = pin.Window;
                tab.Label.text = _localizer.Localize(pin.Window.Title);
                tab.Button.colors = isActive ? _topTabGroup.ActiveTabColors : _topTabGroup.DefaultTabColors;
                tab.Icon.sprite = pin.Window.TryGetIconSprite();
                tab.Icon.enabled = (tab.Icon.sprite != null);

                tab.RectTransform.SetParent(_topTabGroup.TabsPanel, false);
                tab.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, buttonPosX);
                tab.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Bottom, 0);

                buttonPosX += tab.RectTransform.rect.width + _topTabGroup.TabSpacing;

                pin.Bounds.x = 0;
                // A top pin is aligned to the top edge: with a fill height of 600 and a pin height
                // of 150, y becomes 450.
                pin.Bounds.y = fill.height - pin.Bounds.height;
                pin.Bounds.width = fill.width;

                pin.Window.SetActive(isActive);
                pin.Window.PerformLayout(this, _popup.RectTransform, pin.Bounds);
            }

            // Must come after the pin loops, because the splitter position is derived from the
            // bounds they just wrote.
            UpdateSplitterLayout();
        }

        /// <summary>
        /// Places one splitter along the inner edge of the open pin, in the popup's coordinates
        /// plus padding for the tab strips.
        /// </summary>
        void UpdateSplitterLayout()
        {
            _horizontalSplitter.gameObject.SetActive(false);
            _verticalSplitter.gameObject.SetActive(false);

            // With no open pin both splitters stay hidden by the two lines above.
            if (_activePin == null)
            {
                return;
            }

            // Padding for the left/bottom tab groups
            var paddingLeft = 0.0f;
            var paddingTop = 0.0f;

            // The padding is the thickness of the left strip (its rect height, since it is
            // rotated) and the height of the bottom strip, added only when that edge has pins.
            if (_leftPins.Count > 0)
            {
                paddingLeft += _leftTabGroup.RectTransform.rect.height;
            }

            if (_bottomPins.Count > 0)
            {
                paddingTop += _bottomTabGroup.RectTransform.rect.height;
            }

            for (int i = 0; i < _leftPins.Count; i++)
            {
                var pin = _leftPins[i];
                if (pin == _activePin)
                {
                    // A left pin's splitter sits at its right edge: a padding of 24 and a pin xMax
                    // of 200 put it at x 224, as tall as the pin.
                    var pos = new Vector2(paddingLeft + pin.Bounds.xMax, paddingTop);
                    var size = new Vector2(_splitterHelper.SplitterClickSize, pin.Bounds.height);
                    _splitterHelper.LayoutHorizontalSplitter(_horizontalSplitter, pos, size);
                    return;
                }
            }

            for (int i = 0; i < _rightPins.Count; i++)
            {
                var pin = _rightPins[i];
                if (pin == _activePin)
                {
                    // A right pin's splitter sits at its left edge, the xMin from
                    // PerformDockLayout.
                    var pos = new Vector2(paddingLeft + pin.Bounds.xMin, paddingTop);
                    var size = new Vector2(_splitterHelper.SplitterClickSize, pin.Bounds.height);
                    _splitterHelper.LayoutHorizontalSplitter(_horizontalSplitter, pos, size);
                    return;
                }
            }

            for (int i = 0; i < _bottomPins.Count; i++)
            {
                var pin = _bottomPins[i];
                if (pin == _activePin)
                {
                    // A bottom pin's splitter sits on its top edge, y plus height; a top pin's
                    // splitter sits on its bottom edge at y.
                    var pos = new Vector2(paddingLeft, paddingTop + pin.Bounds.y + pin.Bounds.height);
                    var size = new Vector2(pin.Bounds.width, _splitterHelper.SplitterClickSize);
                    _splitterHelper.LayoutVerticalSplitter(_verticalSplitter, pos, size);
                    return;
                }
            }

            for (int i = 0; i < _topPins.Count; i++)
            {
                var pin = _topPins[i];
                if (pin == _activePin)
                {
                    var pos = new Vector2(paddingLeft, paddingTop + pin.Bounds.y);
                    var size = new Vector2(pin.Bounds.width, _splitterHelper.SplitterClickSize);
                    _splitterHelper.LayoutVerticalSplitter(_verticalSplitter, pos, size);
                    return;
                }
            }
        }

        /// <summary>
        /// Maps a tab button to the pin at the same index on that edge and toggles it: clicking the
        /// open pin's tab closes it, while any other tab opens its pin in place of the current one.
        /// </summary>
        void SelectTabForButton(MgButton button)
        {
            for (int i = 0; i < _leftTabs.Count; i++)
            {
                if (_leftTabs[i].Button == button)
                {
                    _activePin = (_activePin == _leftPins[i] ? null : _leftPins[i]);
                    _windowManager.InvalidateLayout();
                    return;
                }
            }

            for (int i = 0; i < _rightPins.Count; i++)
            {
                if (_rightTabs[i].Button == button)
                {
                    _activePin = (_activePin == _rightPins[i] ? null : _rightPins[i]);
                    _windowManager.InvalidateLayout();
                    return;
                }
            }

            for (int i = 0; i < _topPins.Count; i++)
            {
                if (_topTabs[i].Button == button)
                {
                    _activePin = (_activePin == _topPins[i] ? null : _topPins[i]);
                    _windowManager.InvalidateLayout();
                    return;
                }
            }

            for (int i = 0; i < _bottomPins.Count; i++)
            {
                if (_bottomTabs[i].Button == button)
                {
                    _activePin = (_activePin == _bottomPins[i] ? null : _bottomPins[i]);
                    _windowManager.InvalidateLayout();
                    return;
                }
            }

            // Reached only if the button belongs to no tab list, which breaks the rule that every
            // watched button is in one of the four lists.
            throw Assert.CreateException();
        }

        /// <summary>
        /// Only left clicks change the open pin; other buttons return without marking the event
        /// used.
        /// </summary>
        void OnPinTabButtonClicked(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            args.Use();
            SelectTabForButton((MgButton)args.Control);
        }

        /// <summary>
        /// Starts the hover timer for the tab that a drag has just entered; leaving the tab resets
        /// the timer and clears the button.
        /// </summary>
        void OnTabButtonDragEnter(MgDragEnterArgs args)
        {
            args.Use();
            _currentDragButton = (MgButton)args.DragDest;
            _dragTabElapsed = 0;
        }

        void OnTabButtonDragExit(MgDragExitArgs args)
        {
            _currentDragButton = null;
            _dragTabElapsed = 0;
        }

        /// <summary>
        /// Adds the frame time while a drag hovers over a tab; after DragSelectTime seconds the tab
        /// is selected once, and clearing the button stops it from toggling again on later ticks.
        /// </summary>
        void OnTabButtonDragTick(MgDragTickArgs args)
        {
            if (_currentDragButton != null)
            {
                _dragTabElapsed += Time.deltaTime;

                // Time.deltaTime counts per tick, so the wait is measured in seconds and does not
                // depend on frame rate.
                if (_dragTabElapsed > _commonSettings.DragSelectTime)
                {
                    SelectTabForButton(_currentDragButton);
                    _currentDragButton = null;
                }
            }
        }

        /// <summary>
        /// All tabs share the same handlers, which find the tab from the event's control, so one
        /// subscription set fits every edge.
        /// </summary>
        void ObserveTab(TabView tab)
        {
            tab.Button.MouseClick += _eventManager.Add<MgMouseClickArgs>(OnPinTabButtonClicked);
            tab.Button.DragDestEnter += _eventManager.Add<MgDragEnterArgs>(OnTabButtonDragEnter);
            tab.Button.DragDestExit += _eventManager.Add<MgDragExitArgs>(OnTabButtonDragExit);
            tab.Button.DragDestTick += _eventManager.Add<MgDragTickArgs>(OnTabButtonDragTick);
        }

        /// <summary>
        /// Must pair with ObserveTab before a button goes back to the registry, or the freed button
        /// would still call these handlers.
        /// </summary>
        void UnobserveTab(TabView tab)
        {
            tab.Button.MouseClick -= _eventManager.Remove<MgMouseClickArgs>(OnPinTabButtonClicked);
            tab.Button.DragDestEnter -= _eventManager.Remove<MgDragEnterArgs>(OnTabButtonDragEnter);
            tab.Button.DragDestExit -= _eventManager.Remove<MgDragExitArgs>(OnTabButtonDragExit);
            tab.Button.DragDestTick -= _eventManager.Remove<MgDragTickArgs>(OnTabButtonDragTick);
        }

        /// <summary>
        /// Brings each edge's tab list to the length of its pin list, allocating new buttons at the
        /// end or freeing them from the end; with three left pins and one tab, two are added.
        /// Passing true sets every target to zero.
        /// </summary>
        public void UpdatePopupTabs(bool dispose)
        {
            var leftCount = dispose ? 0 : _leftPins.Count;
            var rightCount = dispose ? 0 : _rightPins.Count;
            var bottomCount = dispose ? 0 : _bottomPins.Count;
            var topCount = dispose ? 0 : _topPins.Count;

            while (_leftTabs.Count < leftCount)
            {
                var tab = _tabButtonRegistry.AllocTabButton("PinLeftButton");
                ObserveTab(tab);
                tab.RectTransform.SetParent(_leftTabGroup.TabsPanel, false);
                _leftTabs.Add(tab);
            }

            // Buttons are removed from the end, so the buttons that stay keep their index pairing
            // with the pins.
            while (_leftTabs.Count > leftCount)
            {
                var tab = _leftTabs[_leftTabs.Count - 1];
                _leftTabs.RemoveAt(_leftTabs.Count - 1);
                UnobserveTab(tab);
                _tabButtonRegistry.FreeTabButton(tab);
            }

            while (_rightTabs.Count < rightCount)
            {
                var tab = _tabButtonRegistry.AllocTabButton("PinRightButton");
                ObserveTab(tab);
                tab.RectTransform.SetParent(_rightTabGroup.TabsPanel, false);
                _rightTabs.Add(tab);
            }

            while (_rightTabs.Count > rightCount)
            {
                var tab = _rightTabs[_rightTabs.Count - 1];
                _rightTabs.RemoveAt(_rightTabs.Count - 1);
                UnobserveTab(tab);
                _tabButtonRegistry.FreeTabButton(tab);
            }

            while (_topTabs.Count < topCount)
            {
                var tab = _tabButtonRegistry.AllocTabButton("PinTopButton");
                ObserveTab(tab);
                tab.RectTransform.SetParent(_topTabGroup.TabsPanel, false);
                _topTabs.Add(tab);
            }

            while (_topTabs.Count > topCount)
            {
                var tab = _topTabs[_topTabs.Count - 1];
                _topTabs.RemoveAt(_topTabs.Count - 1);
                UnobserveTab(tab);
                _tabButtonRegistry.FreeTabButton(tab);
            }

            while (_bottomTabs.Count < bottomCount)
            {
                var tab = _tabButtonRegistry.AllocTabButton("PinBottomButton");
                ObserveTab(tab);
                tab.RectTransform.SetParent(_bottomTabGroup.TabsPanel, false);
                _bottomTabs.Add(tab);
            }

            while (_bottomTabs.Count > bottomCount)
            {
                var tab = _bottomTabs[_bottomTabs.Count - 1];
                _bottomTabs.RemoveAt(_bottomTabs.Count - 1);
                UnobserveTab(tab);
                _tabButtonRegistry.FreeTabButton(tab);
            }
        }

        // This is useful for when the transform containing the window is being
        // reparented from the Pin layout to a tab in the dock manager
        public bool TryDetachWindow(IWindow window)
        {
            // Removes the first pin that holds the window, searching left, right, top then bottom,
            // and closes it if it was open; the window is not disposed, and no layout or tab
            // update is requested here.
            for (int i = 0; i < _leftPins.Count; i++)
            {
                if (_leftPins[i].Window == window)
                {
                    if (_leftPins[i] == _activePin)
                    {
                        _activePin = null;
                    }

                    _leftPins.RemoveAt(i);
                    return true;
                }
            }

            for (int i = 0; i < _rightPins.Count; i++)
            {
                if (_rightPins[i].Window == window)
                {
                    if (_rightPins[i] == _activePin)
                    {
                        _activePin = null;
                    }

                    _rightPins.RemoveAt(i);
                    return true;
                }
            }

            for (int i = 0; i < _topPins.Count; i++)
            {
                if (_topPins[i].Window == window)
                {
                    if (_topPins[i] == _activePin)
                    {
                        _activePin = null;
                    }

                    _topPins.RemoveAt(i);
                    return true;
                }
            }

            for (int i = 0; i < _bottomPins.Count; i++)
            {
                if (_bottomPins[i].Window == window)
                {
                    if (_bottomPins[i] == _activePin)
                    {
                        _activePin = null;
                    }

                    _bottomPins.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends a pin with only its width set; it stays closed, and it gets a tab button only
        /// once UpdatePopupTabs runs again, which must happen before the next PerformDockLayout.
        /// </summary>
        public void AddLeftPin(IWindow window, float initialWidth)
        {
            var pin = new PinnedWindow();
            pin.Window = window;
            pin.Bounds.width = initialWidth;
            _leftPins.Add(pin);
        }

        public void AddRightPin(IWindow window, float initialWidth)
        {
            var pin = new PinnedWindow();
            pin.Window = window;
            pin.Bounds.width = initialWidth;
            _rightPins.Add(pin);
        }

        /// <summary>
        /// Top and bottom pins take an initial height instead of a width, since PerformDockLayout
        /// sets their width to the fill width.
        /// </summary>
        public void AddBottomPin(IWindow window, float initialHeight)
        {
            var pin = new PinnedWindow();
            pin.Window = window;
            pin.Bounds.height = initialHeight;
            _bottomPins.Add(pin);
        }

        public void AddTopPin(IWindow window, float initialHeight)
        {
            var pin = new PinnedWindow();
            pin.Window = window;
            pin.Bounds.height = initialHeight;
            _topPins.Add(pin);
        }
    }
}
