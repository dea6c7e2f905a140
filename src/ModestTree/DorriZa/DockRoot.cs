/*
 * Acts as the top of the docking tree and as a window itself: it owns a focusable content panel
 * with a child layout panel, holds one root DockNode and hands edge-pinned windows to the pin
 * manager. Initialize must run first; it builds the panels, gives their transforms to the pin
 * manager and subscribes to key presses. PerformLayout places the panels in the given bounds, then
 * PerformDockLayout trims those bounds by each occupied pin edge and passes the rest to the root
 * node. Shift+Space toggles a full-screen window, and Dispose tears down the pins, the node tree
 * and both panels before raising Disposed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class DockRoot : DockNode, IWindow, IDisposable, IInitializable
    {
        readonly MgInputManager _inputManager;
        readonly PinnWindowManager _pinManager;
        readonly WindowManager _windowManager;
        /// <summary>
        /// When true, OptimizeDockLayout leaves the node tree as it is instead of letting the root
        /// node simplify it.
        /// </summary>
        bool _disableOptimization;

        DockNode _rootNode;

        MgMonoControl _content;
        MgMonoControl _layout;

        /// <summary>
        /// Window shown over the whole dock area, or null for the normal layout; change it through
        /// FullScreenWindow so the layout is invalidated.
        /// </summary>
        IWindow _fullScreenWindow;

        public DockRoot(
            WindowManager windowManager,
            PinnWindowManager pinManager,
            MgInputManager inputManager)
        {
            _inputManager = inputManager;
            _pinManager = pinManager;
            _windowManager = windowManager;
        }

        public List<PinnWindowManager.PinnedWindow> LeftPins
        {
            get
            {
                return _pinManager.LeftPins;
            }
        }

        public List<PinnWindowManager.PinnedWindow> RightPins
        {
            get
            {
                return _pinManager.RightPins;
            }
        }

        public List<PinnWindowManager.PinnedWindow> BottomPins
        {
            get
            {
                return _pinManager.BottomPins;
            }
        }

        public List<PinnWindowManager.PinnedWindow> TopPins
        {
            get
            {
                return _pinManager.TopPins;
            }
        }

        public IWindow FullScreenWindow
        {
            get
            {
                return _fullScreenWindow;
            }
            set
            {
                // Layout is invalidated only when the value really changes, so assigning the same
                // window again does nothing.
                if (_fullScreenWindow != value)
                {
                    _fullScreenWindow = value;
                    _windowManager.InvalidateLayout();
                }
            }
        }

        public void CloseActivePin()
        {
            _pinManager.CloseActivePin();
        }

        public void AddLeftPin(IWindow window, float initialWidth)
        {
            _pinManager.AddLeftPin(window, initialWidth);
        }

        public void AddRightPin(IWindow window, float initialWidth)
        {
            _pinManager.AddRightPin(window, initialWidth);
        }

        public void AddBottomPin(IWindow window, float initialHeight)
        {
            _pinManager.AddBottomPin(window, initialHeight);
        }

        public void AddTopPin(IWindow window, float initialHeight)
        {
            _pinManager.AddTopPin(window, initialHeight);
        }

        public Color? TryGetTabTintColor()
        {
            return null;
        }

        public Sprite TryGetIconSprite()
        {
            return null;
        }

        public IMgControl TryGetFocusControl()
        {
            // Focus goes to the root content panel, which Initialize marks focusable; its key
            // presses are the ones OnKeyPressed handles.
            return _content;
        }

        bool IWindow.IsCloneable
        {
            get
            {
                return false;
            }
        }

        bool IWindow.IsCloseable
        {
            get
            {
                return true;
            }
        }

        IWindow IWindow.Clone()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The root has no parent node, which is also why AssignParent and DetachParent throw.
        /// </summary>
        public override DockNode DockParent
        {
            get
            {
                return null;
            }
        }

        public MgMonoControl ContentPanel
        {
            get
            {
                return _content;
            }
        }

        public string Id
        {
            get
            {
                return "";
            }
        }

        public string Title
        {
            get
            {
                return "";
            }
        }

        public RectTransform LayoutTransform
        {
            get
            {
                return _layout.RectTransform;
            }
        }

        /// <summary>
        /// Usable only after Initialize, as the assertions check. The setter detaches the old node
        /// from this root before attaching the new one, and assigning null just clears the slot.
        /// </summary>
        public DockNode RootNode
        {
            get
            {
                Assert.That(_hasInitialized);
                return _rootNode;
            }
            set
            {
                Assert.That(_hasInitialized);

                if (_rootNode != value)
                {
                    if (_rootNode != null)
                    {
                        _rootNode.DetachParent(this);
                        _rootNode = null;
                    }

                    if (value != null)
                    {
                        _rootNode = value;
                        _rootNode.AssignParent(this);
                    }
                }
            }
        }

        public bool DisableOptimization
        {
            get
            {
                return _disableOptimization;
            }
            set
            {
                _disableOptimization = value;
            }
        }

        public int Limit
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Both FindNode overloads search only the docked tree and return null without a root node;
        /// pinned windows are not covered, which is why DetachWindow asks the pin manager first.
        /// </summary>
        public override DockNode FindNode(IWindow window)
        {
            if (_rootNode != null)
            {
                return _rootNode.FindNode(window);
            }

            return null;
        }

        public override DockNode FindNode(Vector2 pos)
        {
            if (_rootNode != null)
            {
                return _rootNode.FindNode(pos);
            }

            return null;
        }

        public void DetachWindow(IWindow window)
        {
            // Look for window in our pinned windows
            if (_pinManager.TryDetachWindow(window))
            {
                return;
            }

            // If the window is not pinned it must sit in a DockTabGroup; a miss, or a match on
            // another node type, leaves node null and fails the assertion.
            var node = FindNode(window) as DockTabGroup;
            Assert.IsNotNull(node);
            node.DetachWindow(window);
        }

        /// <summary>
        /// Raised at the end of Dispose, after pins, nodes and panels are gone; the empty default
        /// delegate lets it be invoked with no subscribers.
        /// </summary>
        public event Action Disposed = delegate() {};
        /// <summary>
        /// Holds the key press subscription made in Initialize; Dispose(bool) flushes it.
        /// </summary>
        readonly DisposeGroup _subs = new DisposeGroup();

        bool _hasInitialized;
        bool _hasDisposed;

        /// <summary>
        /// Must be called exactly once, before RootNode or any layout is used. The layout panel is
        /// parented to the content panel without keeping its world position, and the pin manager
        /// receives both transforms.
        /// </summary>
        public void Initialize()
        {
            Assert.That(!_hasInitialized);
            Assert.That(_subs.IsEmpty);

            _hasInitialized = true;

            var rootObj = new GameObject("Dock Root");
            _content = rootObj.AddComponent<MgImage>();
            _content.IsFocusable = true;

            var layoutObj = new GameObject("Layout");
            _layout = layoutObj.AddComponent<MgUiControl>();

            _layout.RectTransform.SetParent(_content.RectTransform, false);

            _pinManager.Initialize(_layout.RectTransform, _content.RectTransform);

            // The subscription goes into _subs so it can be flushed when the root is disposed.
            _content.KeyPressStream.Subscribe(OnKeyPressed)
                .AddTo(_subs);
        }

        /// <summary>
        /// In full-screen mode, Escape or Shift+Space leaves it; otherwise Shift+Space makes the
        /// focused window of a tab group full screen. The key press is consumed only when the
        /// full-screen state actually changes.
        /// </summary>
        void OnKeyPressed(MgKeyPressArgs args)
        {
            if (_fullScreenWindow != null)
            {
                if (args.KeyCode == KeyCode.Escape
                    || (args.KeyCode == KeyCode.Space && args.IsShiftDown))
                {
                    args.Use();
                    FullScreenWindow = null;
                }
            }
            else
            {
                if (args.KeyCode == KeyCode.Space && args.IsShiftDown)
                {
                    // Use the mouse or the keyboard
                    var tabGroup = _inputManager.AllRaycastHits
                        .SelectMany(x => x.Control.GetEventBubbleControlsInParents(true))
                        .Where(x => x.MainTag is DockTabGroup).Select(x => (DockTabGroup)x.MainTag).FirstOrDefault();

                    // The pointer wins: the first tab group found in the bubble chains of the
                    // raycast hits is used, and only without one does keyboard focus decide,
                    // through OnlyOrDefault over the focused controls.
                    if (tabGroup == null)
                    {
                        tabGroup = _inputManager.FocusedControls
                            .Where(x => x.MainTag is DockTabGroup).Select(x => (DockTabGroup)x.MainTag).OnlyOrDefault();
                    }

                    if (tabGroup != null)
                    {
                        // A tab group with no focused window leaves the key press unused.
                        var window = tabGroup.TryGetFocusedWindow();

                        if (window != null)
                        {
                            args.Use();
                            FullScreenWindow = window;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the non-optimized path is accepted here; it flushes the key subscription and then
        /// runs the full Dispose.
        /// </summary>
        public override void Dispose(bool optimizedAway)
        {
            Assert.That(!optimizedAway);

            _subs.Flush();

            Dispose();
        }

        /// <summary>
        /// Requires Initialize to have run and may run only once. The root node is detached before
        /// being disposed, with false because it is being torn down rather than optimized away; the
        /// layout and content objects are destroyed after that.
        /// </summary>
        public void Dispose()
        {
            Assert.That(!_hasDisposed);
            Assert.That(_hasInitialized);

            _pinManager.Dispose();

            if (_rootNode != null)
            {
                _rootNode.DetachParent(this);
                _rootNode.Dispose(false);
                _rootNode = null;
            }

            GameObject.Destroy(_layout.gameObject);
            GameObject.Destroy(_content.gameObject);

            _hasDisposed = true;

            Disposed();
        }

        public void SetActive(bool isActive)
        {
            _content.gameObject.SetActive(isActive);
        }

        public void SetDepth(int depth)
        {
            // Depth maps directly to the content panel's sibling index within its current parent.
            _content.RectTransform.SetSiblingIndex(depth);
        }

        /// <summary>
        /// Puts the content panel inside container at bounds, then gives the layout panel the same
        /// size at the content's own origin. DockBounds is local because the tree is laid out
        /// inside the content panel; for example, bounds (100,50,800,600) give DockBounds
        /// (0,0,800,600). The full-screen window is laid out last, after the normal tree, with the
        /// same DockBounds.
        /// </summary>
        public void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            _content.RectTransform.SetParent(container, false);
            _content.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Left, bounds.x, bounds.width);
            _content.RectTransform.SetRect(VertAnchor.Center, VertEdge.Bottom, bounds.y, bounds.height);

            _layout.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Left, 0, bounds.width);
            _layout.RectTransform.SetRect(VertAnchor.Center, VertEdge.Bottom, 0, bounds.height);

            _pinManager.PerformLayout(container, bounds);

            DockBounds.Set(0, 0, bounds.width, bounds.height);

            PerformDockLayout();

            if (_fullScreenWindow != null)
            {
                _fullScreenWindow.SetActive(true);
                _fullScreenWindow.PerformLayout(this, _content.RectTransform, DockBounds);
            }
        }

        /// <summary>
        /// Shrinks DockBounds by the pin tab strip on each edge that has pins, using each strip's
        /// rect height as its thickness. With DockBounds (0,0,800,600), a left strip of height 20
        /// and a bottom strip of height 24, the tree gets (20,24,780,576); right and top strips
        /// reduce only width or height, because those edges lie at the far end.
        /// </summary>
        public override void PerformDockLayout()
        {
            Assert.That(!_hasDisposed);

            _pinManager.UpdatePopupTabs(false);

            var newBounds = DockBounds;

            if (_pinManager.LeftPins.Count > 0)
            {
                newBounds.x += _pinManager.LeftTabGroup.RectTransform.rect.height;
                newBounds.width -= _pinManager.LeftTabGroup.RectTransform.rect.height;
            }

            if (_pinManager.RightPins.Count > 0)
            {
                newBounds.width -= _pinManager.RightTabGroup.RectTransform.rect.height;
            }

            if (_pinManager.BottomPins.Count > 0)
            {
                newBounds.y += _pinManager.BottomTabGroup.RectTransform.rect.height;
                newBounds.height -= _pinManager.BottomTabGroup.RectTransform.rect.height;
            }

            if (_pinManager.TopPins.Count > 0)
            {
                newBounds.height -= _pinManager.TopTabGroup.RectTransform.rect.height;
            }

            // The pin manager receives both the trimmed area and the full area.
            _pinManager.PerformDockLayout(newBounds, DockBounds);

            if (_rootNode != null)
            {
                _rootNode.DockBounds = newBounds;
                _rootNode.PerformDockLayout();
            }
        }

        public override void AssignParent(DockNode newParent)
        {
            throw new NotSupportedException();
        }

        public override void DetachParent(DockNode oldParent)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both child operations go through the RootNode setter so the parent links stay in step,
        /// and the assertions require the given child to be the current root.
        /// </summary>
        public override void DetachChild(DockNode child)
        {
            Assert.That(_rootNode == child);
            RootNode = null;
        }

        public override void ReplaceChild(DockNode oldChild, DockNode newChild)
        {
            Assert.IsNotNull(oldChild);
            Assert.IsNotNull(newChild);
            Assert.That(_rootNode == oldChild);
            RootNode = newChild;
        }

        /// <summary>
        /// Runs the root's optimization again as long as it reports a change; the null check on
        /// each pass stops the loop if the root was cleared in the meantime. Returns false on every
        /// path.
        /// </summary>
        public override bool OptimizeDockLayout()
        {
            if (_rootNode == null)
            {
                return false;
            }

            if (!_disableOptimization)
            {
                while (_rootNode != null
                    && _rootNode.OptimizeDockLayout())
                {
                }
            }

            return false;
        }

        public override void FlattenNodes(List<DockNode> allNodes)
        {
            if (_rootNode == null)
            {
                return;
            }

            _rootNode.FlattenNodes(allNodes);
        }

        /// <summary>
        /// Appends without clearing openWindows: first every window in the docked tab groups in
        /// FlattenNodes order, then the pinned windows of the left, right, top and bottom edges.
        /// </summary>
        public void GetAllDockedWindows(List<IWindow> openWindows)
        {
            var allNodes = new List<DockNode>();
            FlattenNodes(allNodes);

            foreach (var node in allNodes)
            {
                var tabGroup = node as DockTabGroup;
                if (tabGroup != null)
                {
                    foreach (var window in tabGroup.Windows)
                    {
                        openWindows.Add(window);
                    }
                }
            }

            foreach (var window in LeftPins)
            {
                openWindows.Add(window.Window);
            }

            foreach (var window in RightPins)
            {
                openWindows.Add(window.Window);
            }

            foreach (var window in TopPins)
            {
                openWindows.Add(window.Window);
            }

            foreach (var window in BottomPins)
            {
                openWindows.Add(window.Window);
            }
        }
    }
}
