/*
 * Pointer down and drag both convert the pointer's screen position to a fraction of the rect and
 * assign it to normalizedValue. That setter moves the handle and fires onValueChanged only when
 * the value changed; SetWithoutNotify does the same without the event.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A slider over two axes: pressing or dragging inside it sets both values (0..1, from the
    /// left and from the bottom) and moves the handle there.
    /// </summary>
    public class MgSlider2D : Unity.MgSelectable, IPointerDownHandler, IDragHandler
    {
        [Serializable]
        public class Slider2DEvent : UnityEvent<Vector2>
        {
        }

        Vector2 _normalizedValue;

        public RectTransform handleRect { get; set; }

        public Slider2DEvent onValueChanged { get; } = new Slider2DEvent();

        public Vector2 normalizedValue
        {
            get => _normalizedValue;
            set
            {
                if (!SetWithoutNotify(value))
                    return;
                onValueChanged.Invoke(_normalizedValue);
            }
        }

        /// <summary>
        /// Returns whether the value changed.
        /// </summary>
        public bool SetWithoutNotify(Vector2 value)
        {
            // Each axis is clamped to 0..1 first, so a drag past the edge pins the value there,
            // and further drags at that edge raise no event.
            value = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
            if (value == _normalizedValue)
                return false;
            _normalizedValue = value;
            if (handleRect != null)
            {
                // Setting both anchors to the value with a zero offset puts the handle's pivot at
                // that fraction of the slider's rect.
                handleRect.anchorMin = value;
                handleRect.anchorMax = value;
                handleRect.anchoredPosition = Vector2.zero;
            }
            return true;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            SetFromPointer(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            SetFromPointer(eventData);
        }

        void SetFromPointer(PointerEventData eventData)
        {
            // A non-interactable slider, or any button other than the left one, leaves the value
            // alone.
            if (!IsInteractable() || eventData.button != PointerEventData.InputButton.Left)
                return;
            var rectTransform = (RectTransform)transform;
            // The null camera treats the point as lying on a screen-space overlay canvas; if the
            // conversion fails, nothing changes.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, null, out var local))
                return;
            var rect = rectTransform.rect;
            // E.g. a rect starting at x -50 with width 100 and a local x of 25 gives 0.75. A
            // zero-sized axis gives 0.
            normalizedValue = new Vector2(
                rect.width > 0 ? (local.x - rect.xMin) / rect.width : 0,
                rect.height > 0 ? (local.y - rect.yMin) / rect.height : 0);
        }
    }
}
