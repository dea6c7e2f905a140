/*
 * Hosts one child window inside a movable, closable popup frame that sits on a window stack.
 * Initialize builds the frame view and hooks up its pointer, drag, key and close-button events.
 * Show pushes the popup onto the stack or raises it, Hide takes it off, and each of these asks the
 * window manager to redo layout. PerformLayout then places the frame, the inner window and the
 * child window inside the frame's body. Close hides the popup, signals ClosedStream once and then
 * disposes the frame and, unless told to keep it, the child window.
 */
#pragma warning disable 67
#pragma warning disable 414

using System;

using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class PopupContainer : WindowBase
    {
        readonly WindowManager _windowManager;
        readonly WindowStack _windowStack;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Fires once from Close and then completes, so subscribers learn of the close exactly one
        /// time.
        /// </summary>
        readonly Subject<Unit> _closedStream = new Subject<Unit>();
        /// <summary>
        /// Used only when AutoClose is false, letting the owner decide what a close-button press
        /// does.
        /// </summary>
        readonly Subject<Unit> _closeButtonClickStream = new Subject<Unit>();

        /// <summary>
        /// True while this popup sits on the window stack; Show and Hide use it to choose between
        /// pushing, raising and removing.
        /// </summary>
        bool _isVisible;
        bool _isClosed;
        /// <summary>
        /// Set only between a left-button press on the title background and the end of that drag;
        /// OnDragTick ignores moves while it is false.
        /// </summary>
        bool _isMoving;
        bool _autoClose = true;
        bool _clickThrough;
        bool _closeOnBlockedClick;
        bool _dontDestroyChildWindow;

        /// <summary>
        /// Canvas position of the pointer at the last drag step, used to turn each tick into a
        /// movement offset.
        /// </summary>
        Vector2 _lastPosition;
        /// <summary>
        /// Centre offset and size of the inner window rect; every change to either is applied to
        /// _window at once and again in PerformLayout.
        /// </summary>
        Vector2 _windowPosition;
        Vector2 _windowSize;

        protected IWindow _childWindow;
        protected View _view;

        protected RectTransform _window;

        public PopupContainer(
            WindowManager windowManager, WindowStack windowStack, 
            [Inject(Id = "PopupContainer")]IUiFactory uiFactory)
        {
            _windowManager = windowManager;
            _windowStack = windowStack;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Zenject calls this after the constructor, so the view and its event hooks exist before
        /// the popup is shown or laid out.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _view = _uiFactory.Create(null).CreateView<View>();

            _window = _view.WindowControl.RectTransform;

            _windowPosition = new Vector2(0, 0);
            // Starts with the size the window control already has and centres it at offset (0, 0).
            _windowSize = _view.WindowControl.RectTransform.rect.size;

            _window.SetRect(HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
            _window.SetRect(VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);

            _clickThrough = false;
            _closeOnBlockedClick = false;

            // Pointer presses on the blocker behind the window go to OnClickBlockerMouseDown,
            // which decides whether the press passes through or closes the popup.
            _view.ClickBlocker.Events.PointerDown
                .Subscribe(OnClickBlockerMouseDown).AddTo(this);

            // The title background is optional, so dragging is only wired up when the view has
            // one.
            if (_view.TitleBackground != null)
            {
                _view.TitleBackground.Events.PointerDown
                    .Subscribe(args => OnDragStart(args)).AddTo(this);

                _view.TitleBackground.Events.DragSourceTick
                    .Subscribe(args => OnDragTick(args)).AddTo(this);

                _view.TitleBackground.Events.DragSourceEnd
                    .Subscribe(args => OnDragEnd(args)).AddTo(this);
            }

            if (_view.TitlebarTextControl != null)
            {
                // The title text's image stops taking raycasts, so presses on the text reach what
                // lies under it, such as the title background's drag handler.
                _view.TitlebarTextControl.GetComponent<IMgImage>().raycastTarget = false;
            }

            _view.CloseButton.Events.ControlPress
                .Subscribe(_ => OnCloseButtonMouseDown()).AddTo(this);

            _view.RootControl.Events.KeyPress
                .Subscribe(OnKeyPress).AddTo(this);
        }

        public override void Dispose()
        {
            // The base cleanup runs first; the view's root object is then destroyed if the view
            // was ever created.
            base.Dispose();

            if (_view != null && _view.RootControl != null)
            {
                GameObject.Destroy(_view.RootControl.gameObject);
            }
        }

        public IObservableRx<Unit> ClosedStream
        {
            get { return _closedStream; }
        }

        public IObservableRx<Unit> CloseButtonClickStream
        {
            get { return _closeButtonClickStream; }
        }

        public bool ClickThrough
        {
            get { return _clickThrough; }
            set { _clickThrough = value; }
        }

        public bool AutoClose
        {
            get { return _autoClose; }
            set { _autoClose = value; }
        }

        public IMgControl RootControl
        {
            get { return _view.RootControl; }
        }

        public IMgControl Background
        {
            get { return _view.Background; }
        }

        public IMgButton CloseButton
        {
            get { return _view.CloseButton; }
        }

        public override RectTransform MainPanel
        {
            get { return _view.RootControl.RectTransform; }
        }

        /// <summary>
        /// Gives an empty string when the view has no optional Title element.
        /// </summary>
        public override string Title
        {
            get { return _view.Title != null ? _view.Title.Text : string.Empty; }
        }

        public Vector2 MainPanelSize
        {
            get { return _view.RootControl.RectTransform.rect.size; }
        }

        public virtual Vector2 TitlebarSize
        {
            get
            {
                // Zero when there is no title background, so size sums that add the titlebar
                // height still work.
                return _view.TitleBackground != null
                    ? _view.TitleBackground.RectTransform.rect.size : Vector2.zero;
            }
        }

        public virtual Vector2 WindowSize
        {
            get
            {
                return _windowSize;
            }
            set
            {
                // Stores the size and re-applies both axes straight away, keeping the current
                // centre offset.
                _windowSize = value;
                _window.SetRect(
                    HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
                _window.SetRect(
                    VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            }
        }

        public virtual Vector2 WindowPosition
        {
            get
            {
                return _windowPosition;
            }
            set
            {
                // Stores the offset and re-applies both axes straight away, keeping the current
                // size; drag ticks move the window through this setter.
                _windowPosition = value;
                _window.SetRect(
                    HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
                _window.SetRect(
                    VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            }
        }

        public bool DontDestroyChildWindow
        {
            get
            {
                return _dontDestroyChildWindow;
            }
            set
            {
                _dontDestroyChildWindow = value;
            }
        }

        public virtual void SetTitle(string value)
        {
            if (_view.Title != null)
            {
                _view.Title.Text = value;
            }
        }

        public void SetChildWindow(IWindow childWindow)
        {
            // Only records the child; it is laid out on the next PerformLayout, which the layout
            // invalidation requests.
            _childWindow = childWindow;
            _windowManager.InvalidateLayout();
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            // Reparents the frame's root into the given container and sizes it from the bounds on
            // both axes, measured from centre anchors.
            MainPanel.SetParent(container, false);
            MainPanel.SetRect(
                HorzAnchor.Center, HorzEdge.Center, bounds.position.x, bounds.size.x);
            MainPanel.SetRect(
                VertAnchor.Center, VertEdge.Center, bounds.position.y, bounds.size.y);

            // The inner window rect is set again from the stored values so it keeps its own
            // position and size whatever the bounds are.
            _window.SetRect(
                HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
            _window.SetRect(
                VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);

            if (_childWindow != null)
            {
                // The child window is laid out inside the frame's Body element, using that
                // element's current rect as its bounds.
                _childWindow.PerformLayout(
                    this, _view.ChildWindow.RectTransform, _view.ChildWindow.RectTransform.rect);
            }
        }

        public Vector2 MeasureMaximumWindowSize()
        {
            // The height leaves out the titlebar; for example a 800 by 600 main panel with a
            // 40-high titlebar gives 800 by 560.
            var width = MainPanelSize.x;
            var height = MainPanelSize.y - TitlebarSize.y;
            return new Vector2(width, height);
        }

        public void ResizeForContents(int width, int height)
        {
            // Both sizes must be positive.
            Assert.That(width > 0, string.Format("Invalid width value: {0}", width));
            Assert.That(height > 0, string.Format("Invalid height value: {0}", height));

            // The titlebar height is added on top of the content height, so a 300 by 200 request
            // with a 40-high titlebar gives a 300 by 240 window.
            WindowSize = new Vector2(width, TitlebarSize.y + height);
            _windowManager.InvalidateLayout();
        }

        void OnDragEnd(IMgDragEndArgs args)
        {
            _isMoving = false;
        }

        void OnDragTick(IMgDragTickArgs args)
        {
            if (!_isMoving)
            {
                return;
            }
            // A tick that finds no canvas position leaves both the window and the last position
            // unchanged.
            var point = args.TryGetCanvasPosition_TopRaycastHit();
            if (point.HasValue)
            {
                var vector = point.Value;
                // The window moves by the pointer's movement since the last tick; for example from
                // (100, 50) to (110, 45) gives an offset of (10, -5).
                Vector2 offset = vector - _lastPosition;
                _lastPosition = vector;
                WindowPosition = WindowPosition + offset;
            }
        }

        void OnDragStart(IMgPointerDownArgs args)
        {
            // Only left-button presses not already used by another handler start a drag.
            if (args.IsUsed || args.Button != MouseButtons.Left)
            {
                return;
            }
            var point = args.TryGetCanvasPosition_TopRaycastHit();
            if (point.HasValue)
            {
                // Claims the press as a drag so later drag ticks and the drag end reach this title
                // background.
                args.UseForDrag(null);
                _isMoving = true;
                _lastPosition = point.Value;
            }
        }

        /// <summary>
        /// Marks every key press not already used as used, so it does not reach handlers past this
        /// popup; subclasses can override this to act on keys.
        /// </summary>
        protected virtual void OnKeyPress(IMgKeyPressArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }
            args.Use();
        }

        void OnClickBlockerMouseDown(IMgPointerDownArgs args)
        {
            // In click-through mode the popup closes without marking the press used, so the press
            // can still reach other handlers.
            if (_clickThrough)
            {
                Close();
                return;
            }

            // Otherwise the press is used so nothing outside the popup reacts to it.
            args.Use();

            if (_closeOnBlockedClick)
            {
                Close();
            }
        }

        void OnCloseButtonMouseDown()
        {
            // With AutoClose on, a press closes the popup; with it off, the press is only reported
            // on CloseButtonClickStream.
            if (_autoClose)
            {
                Close();
            }
            else
            {
                _closeButtonClickStream.OnNext(Unit.Default);
            }
        }

        public void Show()
        {
            if (_childWindow != null)
            {
                _childWindow.SetActive(true);
            }

            // The first Show pushes the popup onto the stack; a later Show while still visible
            // only moves it to the top.
            if (!_isVisible)
            {
                _isVisible = true;
                _windowStack.PushWindow(this);
                _windowManager.InvalidateLayout();
            }
            else
            {
                _windowStack.MoveToTop(this);
                _windowManager.InvalidateLayout();
            }
        }

        public void Hide()
        {
            // Removes the popup from the stack only when it is visible; layout is invalidated
            // either way.
            if (_isVisible)
            {
                _isVisible = false;
                _windowStack.RemoveWindow(this);
                _windowManager.InvalidateLayout();
            }
            else
            {
                _windowManager.InvalidateLayout();
            }
        }

        // One-off close for users of the popup who create programatically without using PopupBase.Open()
        public void Close()
        {
            // Hide runs first so the popup is off the stack before the closed signal fires and the
            // frame is destroyed.
            Hide();

            if (_childWindow != null)
            {
                _childWindow.SetActive(false);
            }

            if (!_isClosed)
            {
                _isClosed = true;
                _closedStream.OnNext(Unit.Default);
                _closedStream.OnCompleted();
            }

            // _isDisposed comes from the base class, so a second Close after disposal skips the
            // teardown below.
            if (!_isDisposed)
            {
                if (_dontDestroyChildWindow)
                {
                    // Detaching the Body's children before Dispose destroys the frame keeps the
                    // child window's objects alive when DontDestroyChildWindow is set.
                    _view.ChildWindow.transform.DetachChildren();
                }

                Dispose();

                if (!_dontDestroyChildWindow && _childWindow != null)
                {
                    _childWindow.Dispose();
                }
            }
        }

        /// <summary>
        /// Each property is bound from the popup's UI by its tag; elements marked optional can be
        /// null, which is why Title, TitleBackground and TitlebarTextControl are null-checked.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl RootControl { get; private set; }

            [UiTagAttribute("Window")]
            public IMgControl WindowControl { get; private set; } 

            [UiTagAttribute("Body")]
            public IMgControl ChildWindow { get; private set; } 

            [UiTagAttribute("TitlebarTextPanel", IsOptional = true)]
            public IMgControl TitlebarTextControl { get; private set; } 
            
            [UiTagAttribute("Title", IsOptional = true)]
            public IMgText Title { get; private set; } 

            [UiTagAttribute("CloseButton")]
            public IMgButton CloseButton { get; private set; } 

            [UiTagAttribute("TitleBackground", IsOptional = true)]
            public IMgControl TitleBackground { get; private set; } 

            [UiTagAttribute("Background")]
            public IMgControl Background { get; private set; } 

            [UiTagAttribute("Clickblocker")]
            public IMgControl ClickBlocker { get; private set; }  	
        }

        public class Factory : PlaceholderFactory<PopupContainer>
        {
        }
    }
}
