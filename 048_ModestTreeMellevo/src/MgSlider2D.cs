using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A slider over both axes of its rectangle: Value runs from (0, 0) at the bottom left to
    /// (1, 1) at the top right; a press or a drag sets it and the handle sits at it.
    /// </summary>
    public class MgSlider2D : ModestTree.Dalrelor.Unity.Selectable, IDragHandler
    {
        readonly Subject<Vector2> _valueChangeStream = new Subject<Vector2>();
        Vector2 _value;

        public RectTransform handleRect;

        public IObservableRx<Vector2> ValueChangeStream => _valueChangeStream;

        public Vector2 Value
        {
            get => _value;
            set => Set(value, true);
        }

        /// <summary>
        /// Without the callback the handle moves but ValueChangeStream stays quiet.
        /// </summary>
        public void Set(Vector2 value, bool sendCallback)
        {
            value = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
            if (_value == value)
            {
                return;
            }
            _value = value;
            if (handleRect != null)
            {
                handleRect.anchorMin = value;
                handleRect.anchorMax = value;
            }
            if (sendCallback)
            {
                _valueChangeStream.OnNext(value);
            }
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
            var rectTransform = (RectTransform)transform;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, null, out var local))
            {
                var rect = rectTransform.rect;
                Value = new Vector2(
                    rect.width > 0 ? (local.x - rect.xMin) / rect.width : 0,
                    rect.height > 0 ? (local.y - rect.yMin) / rect.height : 0);
            }
        }
    }
}
