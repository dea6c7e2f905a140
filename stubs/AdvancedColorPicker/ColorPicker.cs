// Stand-in of the colour picker add-on (namespace AdvancedColorPicker): the picker component keeps
// the current colour and raises OnColorChanged when it changes; the enums name the colour channels
// that the code's own sliders, boxes and fields are bound to (both the older short names and the
// newer long ones are called).
using System;
using UnityEngine;
using UnityEngine.Events;

namespace AdvancedColorPicker
{
    public enum ColorType
    {
        S,
        V,
        Saturation = S,
        Value = V,
    }

    public enum ColorValueType
    {
        R,
        G,
        B,
        A,
        H,
        Alpha = A,
        Hue = H,
    }

    [Serializable]
    public class ColorChangedEvent : UnityEvent<Color>
    {
    }

    public class ColorPicker : MonoBehaviour
    {
        Color _currentColor = Color.white;

        public ColorChangedEvent OnColorChanged = new ColorChangedEvent();

        public Color CurrentColor
        {
            get { return _currentColor; }
            set
            {
                if (_currentColor == value)
                {
                    return;
                }
                _currentColor = value;
                OnColorChanged.Invoke(value);
            }
        }
    }
}
