/*
 * Shows a movable, resizable panel built from a UI registry and keeps it inside its parent rect.
 * Zenject calls InitializeBase first, which creates the view and reads the root's starting
 * position and size. InitializeView then wires the close button. Every later position, size or
 * alignment call goes through RefreshLayout. RefreshLayout clamps the size between a fixed minimum
 * and the parent size and clamps the position so the panel stays inside the parent. It then
 * applies both to the root RectTransform and emits WindowResizedStream. Dispose destroys the root
 * object and then disposes the collected subscriptions.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class ContentWindow : DisposableCollectorBase
    {
        /// <summary>
        /// The registry's CreateView fills these properties, matching each tag string exactly as
        /// written against the created UI.
        /// </summary>
        public class ContentView
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }
            [UiTagRoot]
            public IMgControl RootPanel { get; protected set; }
            [UiTag("title")]
            public IMgText TitleText { get; protected set; }
            [UiTag("overlappanel")]
            public IMgControl OverlapPanel { get; protected set; }
            [UiTag("overlapscrollpanel")]
            public IMgScrollPanel OverlapScrollPanel { get; protected set; }
            [UiTag("splitpanel")]
            public IMgControl SplitPanel { get; protected set; }
            [UiTag("spltscrollpanel")]
            public IMgScrollPanel SplitScrollPanel { get; protected set; }
            [UiTag("splittext")]
            public IMgText SplitTextContent { get; protected set; }
            [UiTag("splitimage")]
            public IMgControl SplitRawImage { get; protected set; }
            [UiTag("play")]
            public IMgImage Play { get; protected set; }
            [UiTag("pause")]
            public IMgImage Pause { get; protected set; }
            [UiTag("overlaptext")]
            public IMgText OverlapTextContent { get; protected set; }
            [UiTag("overlapimage")]
            public IMgControl OverlapRawImage { get; protected set; }
            [UiTag("background")]
            public IMgImage Background { get; protected set; }
            [UiTag("resize")]
            public IMgButton ScaleButton { get; protected set; }
            [UiTag("Close")]
            public IMgButton CloseButton { get; protected set; }
        }

        /// <summary>
        /// Both streams carry no payload; subscribers receive Unit.Default. The resize stream fires
        /// on every RefreshLayout, including calls that change nothing.
        /// </summary>
        public readonly UniRx.Subject CloseButtonPressedStream = new UniRx.Subject();
        public readonly UniRx.Subject WindowResizedStream = new UniRx.Subject();

        protected ContentView _view;
        protected MgCanvas _canvas;

        /// <summary>
        /// Set by Show and Hide; this class never reads it.
        /// </summary>
        protected bool _visible;
        /// <summary>
        /// Read only by SetAlignment, so changing it does not move the window until the next
        /// SetAlignment call.
        /// </summary>
        protected float _padding;
        protected Vector2 _position;
        protected Vector2 _size;

        private IUiFactory _uiFactory;
        private IUiRegistry _registry;
        /// <summary>
        /// Lower bound for the window size. GetParentSize also returns it when the root has no
        /// RectTransform parent, which leaves a 300x200 clamp range.
        /// </summary>
        private readonly Vector2 _minimumSize = new Vector2(300f, 200f);

        public ContentView View => _view;

        protected ContentWindow()
        {
        }

        /// <summary>
        /// Zenject calls this after construction. It must run before InitializeView or any layout
        /// call, because _view stays null until then.
        /// </summary>
        [Inject]
        public void InitializeBase(IUiFactory uiFactory, Transform parent, MgCanvas canvas)
        {
            _uiFactory = uiFactory;
            _canvas = canvas;
            _registry = _uiFactory.Create(parent);
            _view = _registry.CreateView<ContentView>();
            _position = _registry.RootInfo.Position;
            _size = _registry.RootInfo.Size;
        }

        /// <summary>
        /// Subclasses that override this must call base to keep the close wiring. AddTo(this) ends
        /// the subscription when this collector is disposed. Calling the method twice subscribes
        /// twice, so each press would fire the stream twice.
        /// </summary>
        public virtual void InitializeView()
        {
            _view.CloseButton.Events.ControlPress
                .Subscribe(_ => OnCloseButtonPressed())
                .AddTo(this);
        }

        /// <summary>
        /// After this runs, _view is null, so Show, Hide or any layout call throws.
        /// </summary>
        public override void Dispose()
        {
            UnityEngine.Object.Destroy(_view.RootPanel.gameObject);
            _view = null;

            base.Dispose();
        }

        public virtual void Hide()
        {
            _visible = false;
            _view.RootPanel.gameObject.SetActive(false);
        }

        public void Show()
        {
            _visible = true;
            _view.RootPanel.gameObject.SetActive(true);
        }

        /// <summary>
        /// The delta is in parent-rect units and the result is clamped. For example, a parent 800
        /// wide with the window 300 wide at x 450 plus delta (100,0) ends at x 500.
        /// </summary>
        public void AddPositionDelta(Vector2 deltaToAdjust)
        {
            _position += deltaToAdjust;
            RefreshLayout();
        }
        
        /// <summary>
        /// The sum is clamped in RefreshLayout. For example, width 400 plus -200 gives 200, which
        /// is raised to the 300 minimum.
        /// </summary>
        public void AddSizeDelta(Vector2 deltaToAdjust)
        {
            _size += deltaToAdjust;
            RefreshLayout();
        }

        public void SetSize(Vector2 size)
        {
            _size = size;
            RefreshLayout();
        }

        /// <summary>
        /// Does not refresh the layout by itself.
        /// </summary>
        public void SetPadding(float padding)
        {
            _padding = padding;
        }
        
        public void SetAlignment(ActionData.PopupAlignment alignment)
        {
            // The alignment packs the horizontal value in the low nibble and the vertical value in
            // the high nibble. A nibble that matches no case leaves that axis at _padding.
            var horizontal = (ActionData.PopupHorizontalAlignment)((int)alignment & 0x0F);
            var vertical = (ActionData.PopupVerticalAlignment)((int)alignment & 0xF0);

            var posX = _padding;
            var posY = _padding;
            var parentSize = GetParentSize();

            switch (horizontal)
            {
                case ActionData.PopupHorizontalAlignment.Left:
                    posX = _padding;
                    break;
                case ActionData.PopupHorizontalAlignment.Center:
                    // Centering ignores padding. With a parent 1000 wide and a window 600 wide,
                    // posX is 200. Right with padding 10 gives 390.
                    posX = (parentSize.x - _size.x) / 2f;
                    break;
                case ActionData.PopupHorizontalAlignment.Right:
                    posX = parentSize.x - _size.x - _padding;
                    break;
            }

            switch (vertical)
            {
                case ActionData.PopupVerticalAlignment.Top:
                    posY = _padding;
                    break;
                case ActionData.PopupVerticalAlignment.Middle:
                    posY = (parentSize.y - _size.y) / 2f;
                    break;
                case ActionData.PopupVerticalAlignment.Bottom:
                    posY = parentSize.y - _size.y - _padding;
                    break;
            }

            // The offsets use _size before RefreshLayout clamps it, so a window larger than its
            // parent gets negative offsets that are then clamped to 0.
            _position = new Vector2(posX, posY);
            RefreshLayout();
        }

        protected void RefreshLayout()
        {
            var newWidth = _size.x;
            var newHeight = _size.y;

            var parentSize = GetParentSize();
            // With a parent of 800x600 and a size of 1000x150, the result is 800x200.
            newWidth = Mathf.Clamp(newWidth, _minimumSize.x, parentSize.x);
            newHeight = Mathf.Clamp(newHeight, _minimumSize.y, parentSize.y);

            // The upper bound uses the clamped width so the right edge stays inside the parent.
            // For example, parent 800, width 300 and x 600 give x 500.
            _position.x = Mathf.Clamp(_position.x, 0f, parentSize.x - newWidth);
            _position.y = Mathf.Clamp(_position.y, 0f, parentSize.y - newHeight);

            _size.x = newWidth;
            _size.y = newHeight;

            var rt = _view.RootPanel.RectTransform;
            // The position is applied as offsets from the parent's left and top edges, so y grows
            // downward. This matches SetAlignment, where Top uses posY = padding.
            rt.SetRect(HorzAnchor.Left, HorzEdge.Left, _position.x, newWidth);
            rt.SetRect(VertAnchor.Top, VertEdge.Top, _position.y, newHeight);

            WindowResizedStream.OnNext(UniRx.Unit.Default);
        }

        private Vector2 GetParentSize()
        {
            // Falls back to _minimumSize when the root has no RectTransform parent.
            if (_view.RootPanel.RectTransform.parent is RectTransform parentRt)
                return parentRt.rect.size;
            else
                return _minimumSize;
        }
        
        private void OnCloseButtonPressed()
        {
            CloseButtonPressedStream.OnNext(UniRx.Unit.Default);
        }
    }
}
