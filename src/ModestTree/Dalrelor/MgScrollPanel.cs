using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A scroll rect whose content shows through a separate viewport child. The scroll position
    /// is kept normalized (0 to 1 on each axis, vertical 1 at the top); in pixels it is that part
    /// of the content that does not fit in the viewport. The content (resting at the top left)
    /// moves by it, the scrollbars show it and set it, and the wheel scrolls it.
    /// </summary>
    public class MgScrollPanel : MgScrollRect, IMgScrollPanel
    {
        Vector2 _normalizedPosition = new Vector2(0, 1);

        protected override void Awake()
        {
            base.Awake();
            Events.ScrollEvent.Subscribe(OnScroll).AddTo(this);
        }

        // As the engine's scroll rect: the wheel moves the content by the delta times the
        // sensitivity, up showing what lies above.
        void OnScroll(IMgScrollArgs args)
        {
            var delta = args.ScrollDelta * scrollSensitivity;
            if (vertical && !horizontal && Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            {
                delta.y = delta.x;
            }
            if (horizontal)
            {
                HorizontalPixelScrollValue -= delta.x;
            }
            if (vertical)
            {
                VerticalPixelScrollValue -= delta.y;
            }
            args.Use();
        }

        protected override void OnHorizontalScrollbar(float value)
        {
            HorizontalNormalizedPosition = value;
        }

        protected override void OnVerticalScrollbar(float value)
        {
            VerticalNormalizedPosition = value;
        }

        public RectTransform Content { get => content; set => content = value; }

        public RectTransform Viewport { get => viewport; set => viewport = value; }

        public bool Vertical { get => vertical; set => vertical = value; }

        public bool Horizontal { get => horizontal; set => horizontal = value; }

        public IMgScrollbar VerticalScrollbar { get => verticalScrollbar; set => verticalScrollbar = (MgScrollbar)value; }

        public IMgScrollbar HorizontalScrollbar { get => horizontalScrollbar; set => horizontalScrollbar = (MgScrollbar)value; }

        public MgScrollbarVisibility VerticalScrollbarVisibility
        {
            get => (MgScrollbarVisibility)verticalScrollbarVisibility;
            set => verticalScrollbarVisibility = (ScrollbarVisibility)value;
        }

        public MgScrollbarVisibility HorizontalScrollbarVisibility
        {
            get => (MgScrollbarVisibility)horizontalScrollbarVisibility;
            set => horizontalScrollbarVisibility = (ScrollbarVisibility)value;
        }

        public MgScrollPanelVerticalEdge VerticalEdge { get; set; }

        public MgScrollPanelHorizontalEdge HorizontalEdge { get; set; }

        public float VerticalPixelScrollValue
        {
            get => (1 - _normalizedPosition.y) * HiddenSize(1);
            set => VerticalNormalizedPosition = HiddenSize(1) > 0 ? 1 - value / HiddenSize(1) : 1;
        }

        public float HorizontalPixelScrollValue
        {
            get => _normalizedPosition.x * HiddenSize(0);
            set => HorizontalNormalizedPosition = HiddenSize(0) > 0 ? value / HiddenSize(0) : 0;
        }

        public float VerticalScrollbarSpacing { get; set; }

        public float HorizontalScrollbarSpacing { get; set; }

        public float VerticalNormalizedPosition
        {
            get => _normalizedPosition.y;
            set => NormalizedPosition = new Vector2(_normalizedPosition.x, value);
        }

        public float HorizontalNormalizedPosition
        {
            get => _normalizedPosition.x;
            set => NormalizedPosition = new Vector2(value, _normalizedPosition.y);
        }

        public Vector2 NormalizedPosition
        {
            get => _normalizedPosition;
            set
            {
                _normalizedPosition = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (content != null)
                {
                    content.anchoredPosition = new Vector2(-HorizontalPixelScrollValue, VerticalPixelScrollValue);
                }
                horizontalScrollbar?.SetValueWithoutNotify(_normalizedPosition.x);
                verticalScrollbar?.SetValueWithoutNotify(_normalizedPosition.y);
            }
        }

        float HiddenSize(int axis)
        {
            return content == null ? 0 : Mathf.Max(0, content.rect.size[axis] - viewport.rect.size[axis]);
        }
    }
}
