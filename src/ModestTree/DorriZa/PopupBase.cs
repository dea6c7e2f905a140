/*
 * Provides the shared behaviour of a draggable popup window. It holds the window frame, title bar,
 * body slot and a full-area click blocker. After injection, InitializeWindow builds the frame,
 * centres it, and wires mouse, drag and key streams, with each subscription tied to the popup
 * through AddTo. Show and Hide add the popup to or remove it from the WindowStack, then ask the
 * WindowManager for a new layout. Close hides the popup, raises the closed notifications once, and
 * can also dispose it. Subclasses supply PopupBody, and PerformLayout re-parents that body into
 * the frame's Body area on every layout pass.
 */
using System;
using System.Collections;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public abstract class PopupBase : WindowBase
    {
        protected PopupBase()
        {
        }

        public event Action<PopupBase> Closed = delegate { };

        /// <summary>
        /// Emits once on the first Close and then completes. Under Rx subject rules, later
        /// subscribers receive only the completion.
        /// </summary>
        private readonly Subject _closedStream = new Subject();

        private WindowManager _windowManager;
        private WindowStack _windowStack;

        protected MgInputManager _inputManager;

        /// <summary>
        /// Position and size are kept here and written to _window through centre anchors. The
        /// position is therefore an offset from the parent's centre.
        /// </summary>
        Vector2 _windowPosition;
        Vector2 _windowSize;

        PopupBase.View _view;
        RectTransform _window;
        bool _isVisible;
        bool _isClosed;
        bool _closeOnBlockedClick;
        bool _clickThrough;

        /// <summary>
        /// Set only by a title-bar mouse-down that has a canvas position. Drag ticks move the
        /// window only while it is set.
        /// </summary>
        bool _isMoving;
        Vector2 _lastPosition;

        public abstract IMgControl PopupBody
        {
            get;
        }

        public IObservableRx<Unit> ClosedStream
        {
            get { return _closedStream; }
        }

        public bool IsClosed
        {
            get { return _isClosed; }
        }

        /// <summary>
        /// A closed popup reports itself as not visible even if Hide never cleared _isVisible.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible && !_isClosed; }
        }

        public bool CloseOnBlockedClick
        {
            get { return _closeOnBlockedClick; }
            set { _closeOnBlockedClick = value; }
        }

        public bool ClickThrough
        {
            get { return _clickThrough; }
            set { _clickThrough = value; }
        }

        public override RectTransform MainPanel
        {
            get { return _view.Root.RectTransform; }
        }

        public override string Title
        {
            get { return _view.Title.text; }
        }

        public void SetTitle(string value)
        {
            _view.Title.text = value;
        }

        public RectTransform WindowTransform
        {
            get { return _window; }
        }

        public Vector2 WindowSize
        {
            get { return _windowSize; }
            set
            {
                _windowSize = value;
                // Both axes are reapplied because a centred SetRect needs the position and size of
                // its axis together.
                _window.SetRect(HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
                _window.SetRect(VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            }
        }

        public Vector2 WindowPosition
        {
            get { return _windowPosition; }
            set
            {
                _windowPosition = value;
                _window.SetRect(HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
                _window.SetRect(VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            }
        }

        public float WindowWidth
        {
            get { return _windowSize.x; }
            // Width and height setters touch only their own axis and leave the other as it was.
            set
            {
                _windowSize.x = value;
                _window.SetRect(HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
            }
        }

        public float WindowHeight
        {
            get { return _windowSize.y; }
            set
            {
                _windowSize.y = value;
                _window.SetRect(VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            }
        }

        [Inject]
        public virtual void InitializeBase(
            WindowManager windowManager,
            WindowStack windowStack,
            MgInputManager inputManager)
        {
            _windowManager = windowManager;
            _windowStack = windowStack;
            _inputManager = inputManager;
        }

        [Inject]
        public virtual void InitializeWindow([Inject(Id = "PopupWindow")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create(null).CreateView<PopupBase.View>();
            _window = _view.Window.RectTransform;
            _windowPosition = new Vector2(0, 0);
            // The initial size comes from the prefab's own window rect, and the window starts
            // centred at offset (0, 0).
            _windowSize = _view.Window.RectTransform.rect.size;
            _window.SetRect(HorzAnchor.Center, HorzEdge.Center, _windowPosition.x, _windowSize.x);
            _window.SetRect(VertAnchor.Center, VertEdge.Center, _windowPosition.y, _windowSize.y);
            _clickThrough = false;
            _closeOnBlockedClick = false;
            _view.ClickBlocker.UseRaycastEvent = true;

            // Mouse-downs on the blocker behind the window go to the click-through and
            // close-on-blocked-click rules.
            _view.ClickBlocker.MouseDownStream
                .Subscribe(OnClickblockerMouseDown)
                .AddTo(this);

            // The title bar acts as a drag handle. Mouse-down starts a move, ticks apply it, and
            // drag end stops it.
            _view.TitleBackground.MouseDownStream
                .Subscribe(OnDragStart).AddTo(this);
            _view.TitleBackground.DragSourceTickStream
                .Subscribe(OnDragTick).AddTo(this);
            _view.TitleBackground.DragSourceEndStream
                .Subscribe(OnDragEnd).AddTo(this);

            _view.Root.IsFocusable = true;

            _view.Root.Events.KeyPress.Subscribe(OnKeyPress).AddTo(this);

            // The popup takes input focus as soon as it is built, so key presses reach OnKeyPress.
            _inputManager.SetFocus(_view.Root);
        }

        public override void Dispose()
        {
            base.Dispose();
            GameObject.Destroy(_view.Root.gameObject);
        }

        void OnDragEnd(MgDragEndArgs args)
        {
            _isMoving = false;
        }

        void OnDragTick(MgDragTickArgs args)
        {
            if (_isMoving)
            {
                var touchInfo = args.TopRaycastHit.CanvasPosition;
                if (touchInfo.HasValue)
                {
                    var currPos = touchInfo.Value;
                    // The window moves by the pointer's movement since the last tick. For example,
                    // going from (100, 50) to (110, 45) adds (10, -5) to WindowPosition.
                    var delta = currPos - _lastPosition;
                    _lastPosition = currPos;
                    WindowPosition += delta;
                }
            }
        }

        void OnDragStart(MgMouseDownArgs args)
        {
            // Ignores mouse-downs that another handler has already used. Otherwise it records the
            // start point and claims the event for dragging.
            if (args.IsUsed)
            {
                return;
            }
            var touchInfo = args.TopRaycastHit.CanvasPosition;
            if (touchInfo.HasValue)
            {
                args.UseForDrag();
                _isMoving = true;
                _lastPosition = touchInfo.Value;
            }
        }

        /// <summary>
        /// Marks every key press as used. Overrides that want to react should handle the key before
        /// calling this.
        /// </summary>
        protected virtual void OnKeyPress(IMgKeyPressArgs args)
        {
            args.Use();
        }

        void OnClickblockerMouseDown(MgMouseDownArgs args)
        {
            // In click-through mode the popup closes and disposes itself without using the event.
            // In the other mode the event is always used, and the popup closes only if
            // CloseOnBlockedClick is set.
            if (_clickThrough)
            {
                Close(true);
                return;
            }

            args.Use();

            if (_closeOnBlockedClick)
            {
                Close(true);
            }
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(parent, container, bounds);
            // The subclass body is parented without keeping its world position and is then
            // stretched over the Body area.
            PopupBody.RectTransform.SetParent(_view.Body.RectTransform, false);
            PopupBody.RectTransform.FillToParent();
        }

        public virtual void Show()
        {
            // A first Show pushes the popup onto the stack. A repeat Show only raises it to the
            // top, so it is never pushed twice.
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

        public virtual void Hide()
        {
            if (_isVisible)
            {
                _isVisible = false;
                _windowStack.RemoveWindow(this);
                _windowManager.InvalidateLayout();
            }
            else
            {
                // Layout is invalidated even when the popup was already hidden.
                _windowManager.InvalidateLayout();
            }
        }

        public void Close(bool dispose = false)
        {
            // Hide runs on every call, while the notifications are guarded by _isClosed. Closing
            // twice therefore raises Closed and the stream only once.
            Hide();

            if (!_isClosed)
            {
                _isClosed = true;
                Closed(this);
                _closedStream.OnNext(Unit.Default);
                _closedStream.OnCompleted();
            }

            // Dispose is skipped if it already ran, so Close(true) after an earlier dispose does
            // nothing more.
            if (dispose && !_isDisposed)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Coroutine that checks once per yielded frame until Close has run, then disposes the
        /// popup if asked.
        /// </summary>
        public IEnumerator WaitUntilClosed(bool dispose = false)
        {
            while (!_isClosed)
            {
                yield return null;
            }

            if (dispose && !_isDisposed)
            {
                Dispose();
            }
        }

        protected View GetPopupBaseView()
        {
            return _view;
        }

        /// <summary>
        /// Binds the popup frame's tagged controls to properties when CreateView builds it.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get; private set;
            }

            [UiTag("Window")]
            public MgMonoControl Window
            {
                get; private set;
            }

            [UiTag("Title")]
            public MgText Title
            {
                get; private set;
            }

            [UiTag("TitleBackground")]
            public MgMonoControl TitleBackground
            {
                get; private set;
            }

            [UiTag("background")]
            public MgMonoControl Background
            {
                get; private set;
            }

            [UiTag("Body")]
            public MgMonoControl Body
            {
                get; private set;
            }

            [UiTag("Clickblocker")]
            public MgMonoControl ClickBlocker
            {
                get; private set;
            }
        }
    }
}
