using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's Scrollbar: it keeps a value from 0 to 1 and the handle
    /// size, and raises onValueChanged when the value changes.
    /// </summary>
    public class Scrollbar : MgSelectable, ICanvasElement
    {
        // The handle is not drawn here, so the canvas rebuild steps have nothing to do.
        public virtual void Rebuild(CanvasUpdate executing)
        {
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [SerializeField]
        float _value;
        [SerializeField]
        float _size = 0.2f;
        [SerializeField]
        Direction _direction;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public RectTransform handleRect { get; set; }

        public Direction direction => _direction;

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public float size
        {
            get => _size;
            set => _size = Mathf.Clamp01(value);
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            var newValue = Mathf.Clamp01(input);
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
    }
}
