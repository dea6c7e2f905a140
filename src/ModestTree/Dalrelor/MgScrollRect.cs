/*
 * Holds a scroll rect's settings and keeps its scrollbars in step with the layout.
 * SetLayoutHorizontal and SetLayoutVertical each measure the viewport against the content on one
 * axis and pass both sizes to UpdateScrollbar. The scrollbar setters move the value-changed
 * listener from the old scrollbar to the new one, and that listener calls the overridable axis
 * handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Scrolls its content within its area. Laying it out sizes each scrollbar to the part of the
    /// content that shows and, unless the scrollbar is permanent, hides it when the content fits.
    /// </summary>
    public class MgScrollRect : MgControl
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport,
        }

        [SerializeField]
        RectTransform _viewport;

        public RectTransform content { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float elasticity { get; set; } = 0.1f;

        public bool inertia { get; set; } = true;

        public float decelerationRate { get; set; } = 0.135f;

        public float scrollSensitivity { get; set; } = 1.0f;

        MgScrollbar _horizontalScrollbar;
        MgScrollbar _verticalScrollbar;

        // As the engine's scroll rect: a scrollbar the user moves scrolls the content.
        public MgScrollbar horizontalScrollbar
        {
            get => _horizontalScrollbar;
            set
            {
                // The listener comes off the previous scrollbar first, so a replaced scrollbar no
                // longer reaches this scroll rect. The null-conditional calls allow either the old
                // or the new scrollbar to be null.
                _horizontalScrollbar?.onValueChanged.RemoveListener(OnHorizontalScrollbar);
                _horizontalScrollbar = value;
                _horizontalScrollbar?.onValueChanged.AddListener(OnHorizontalScrollbar);
            }
        }

        public MgScrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                _verticalScrollbar?.onValueChanged.RemoveListener(OnVerticalScrollbar);
                _verticalScrollbar = value;
                _verticalScrollbar?.onValueChanged.AddListener(OnVerticalScrollbar);
            }
        }

        /// <summary>
        /// Empty here; derived classes override these to react to a scrollbar's value.
        /// </summary>
        protected virtual void OnHorizontalScrollbar(float value)
        {
        }

        protected virtual void OnVerticalScrollbar(float value)
        {
        }

        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// The area the content shows through; the scroll rect's own area when none is set.
        /// </summary>
        public RectTransform viewport
        {
            // Unity's overloaded comparison also treats a destroyed viewport as missing. The cast
            // throws if the object's own transform is not a RectTransform.
            get => _viewport != null ? _viewport : (RectTransform)transform;
            set => _viewport = value;
        }

        public void SetLayoutHorizontal()
        {
            UpdateScrollbar(horizontalScrollbar, horizontalScrollbarVisibility, horizontal,
                viewport.rect.width, content == null ? 0 : content.rect.width);
        }

        public void SetLayoutVertical()
        {
            UpdateScrollbar(verticalScrollbar, verticalScrollbarVisibility, vertical,
                viewport.rect.height, content == null ? 0 : content.rect.height);
        }

        static void UpdateScrollbar(MgScrollbar scrollbar, ScrollbarVisibility visibility, bool scrolls, float viewSize, float contentSize)
        {
            if (scrollbar == null)
                return;
            // Missing content measures 0, so the scrollbar is never needed. A disabled axis
            // likewise counts as fitting.
            var needed = scrolls && contentSize > viewSize;
            // The handle size is the visible share: a viewport 200 wide over content 500 wide
            // gives 0.4, and content that fits gives 1.
            scrollbar.size = needed ? viewSize / contentSize : 1;
            // Both AutoHide settings hide the scrollbar the same way here. A permanent scrollbar
            // keeps showing, with a full-size handle.
            if (visibility != ScrollbarVisibility.Permanent)
                scrollbar.gameObject.SetActive(needed);
        }
    }
}
