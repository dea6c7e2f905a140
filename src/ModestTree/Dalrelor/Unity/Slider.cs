using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Slider: it keeps a value clamped to its range and raises
    /// onValueChanged when it changes; a press sets it where the pointer lies along its direction
    /// within its rect, and a drag moves it; onUserModified tells when the user starts (true) and
    /// stops (false) pressing it.
    /// </summary>
    public class Slider : MgSelectable, IDragHandler, IEndDragHandler
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [Serializable]
        public class UserModifiedEvent : UnityEvent<bool>
        {
        }

        [SerializeField]
        float _minValue;
        [SerializeField]
        float _maxValue = 1f;
        [SerializeField]
        float _value;
        [SerializeField]
        Direction _direction;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public UserModifiedEvent onUserModified { get; set; } = new UserModifiedEvent();

        public RectTransform fillRect { get; set; }

        public RectTransform handleRect { get; set; }

        public Direction direction => _direction;

        public float minValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                Set(_value, true);
            }
        }

        public virtual float value
        {
            get => _value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(_minValue, _maxValue) ? 0 : Mathf.InverseLerp(_minValue, _maxValue, _value);
            set => this.value = Mathf.Lerp(_minValue, _maxValue, value);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            var newValue = Mathf.Clamp(input, _minValue, _maxValue);
            if (_value == newValue)
                return;
            _value = newValue;
            if (sendCallback)
                onValueChanged.Invoke(newValue);
        }

        /// <summary>
        /// Sets the direction. The rect is laid out by whoever draws it, so includeRectLayouts
        /// changes nothing here.
        /// </summary>
        public void SetDirection(Direction direction, bool includeRectLayouts)
        {
            _direction = direction;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (IsInteractable())
            {
                onUserModified.Invoke(true);
                SetFromPointer(eventData);
            }
        }

        /// <summary>
        /// The input lets go of the press when a drag begins (the engine does at the release), so
        /// the drag's moves tell onUserModified again, and its end lets go.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (IsInteractable())
            {
                onUserModified.Invoke(true);
                SetFromPointer(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            onUserModified.Invoke(false);
        }

        // As the engine's slider: the value where the pointer lies along the direction within the rect.
        void SetFromPointer(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            var rectTransform = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, null, out var local);
            var axis = _direction == Direction.LeftToRight || _direction == Direction.RightToLeft ? 0 : 1;
            var rect = rectTransform.rect;
            if (rect.size[axis] <= 0)
                return;
            var along = Mathf.Clamp01((local[axis] - rect.position[axis]) / rect.size[axis]);
            normalizedValue = _direction == Direction.RightToLeft || _direction == Direction.TopToBottom ? 1 - along : along;
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            onUserModified.Invoke(false);
        }
    }
}
