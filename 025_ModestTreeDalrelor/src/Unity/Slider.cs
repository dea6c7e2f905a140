using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Slider: it keeps a value clamped to its range and raises
    /// onValueChanged when it changes; onUserModified tells when the user starts (true) and stops
    /// (false) pressing it.
    /// </summary>
    public class Slider : MgSelectable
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
                onUserModified.Invoke(true);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            onUserModified.Invoke(false);
        }
    }
}
